using System.Collections.Generic;
using System.Linq;
using DecipheringMaster.Decryption;
using DecipheringMaster.Game;
using DecipheringMaster.Items;
using DecipheringMaster.Messaging;
using Xunit;
using static DecipheringMaster.Tests.Core.GameTestKit;

namespace DecipheringMaster.Tests.Core;

public sealed class RoundJobTests
{
    private static readonly ItemCatalog ThreeItems = new ItemCatalog(new[]
    {
        Item("a", 100), Item("b", 200), Item("c", 300),
    });

    [Fact]
    public void ChatLetterCracksSlotWhenItsAnimationCompletes()
    {
        using var game = new GameTestKit(SmallBoard(3, 3), ThreeItems);
        var cracked = new List<(int Slot, LiveMessage Solver)>();
        game.Controller.SlotCracked += (slot, solver) => cracked.Add((slot, solver));

        game.Source.Emit("u1", "甲", "你好 123");
        Assert.Equal(0, game.Controller.PendingAttemptCount);

        char first = game.Controller.GetSlotLetter(0);
        game.Source.Emit("u1", "甲", "我猜 " + char.ToLowerInvariant(first));
        DecryptAttempt attempt = Assert.Single(game.Started);
        Assert.True(attempt.IsCorrect);
        Assert.Equal(first, game.Controller.GetSlotLetter(attempt.TargetSlot));
        Assert.False(game.Controller.IsSlotFilled(attempt.TargetSlot));

        game.Controller.CompleteActiveAttempt();
        Assert.True(game.Controller.IsSlotFilled(attempt.TargetSlot));
        Assert.Equal("u1", game.Controller.GetSlotSolver(attempt.TargetSlot).UserId);

        char next = game.Controller.GetSlotLetter(game.Controller.CurrentSlot);
        game.Source.Emit("u1", "甲", ((char)('\uFF21' + (next - 'A'))).ToString());
        game.FinishAnimations();

        Assert.Equal(2, cracked.Count);
        ContributionEntry entry = Assert.Single(game.Controller.CurrentContributions);
        Assert.Equal(("u1", "甲", 2), (entry.UserId, entry.UserName, entry.SlotsCracked));
    }

    [Fact]
    public void LikesAndGiftsBecomeAutoAttempts()
    {
        var config = SmallBoard(3, 3);
        config.GiftDecryptCorrectChance = 0f; // 下限仍为 1%：此种子下无一命中，十次全部播出
        using var game = new GameTestKit(config, ThreeItems, seed: 3);
        var notices = new List<GiftBoostNotice>();
        game.Controller.GiftBoostReceived += notices.Add;
        var resolved = new List<(int Letter, int SuccessIndex)>();
        game.Controller.AutoDecryptionResolved += (sender, letters, successIndex) => resolved.Add((Assert.Single(letters), successIndex));

        game.Source.Emit(LiveMessage.Like("u1", "甲"));
        DecryptAttempt like = Assert.Single(game.Started);
        Assert.Equal(DecryptAttemptSource.Like, like.Source);
        // 动态反馈报告的是实际尝试的字母与结果。
        Assert.Equal(((int)like.Letter, like.IsCorrect ? 0 : -1), Assert.Single(resolved));
        game.FinishAnimations();

        game.Source.Emit(LiveMessage.Gift("u2", "乙", "火箭", 3));
        Assert.Empty(notices);
        Assert.Equal(0, game.Controller.PendingAttemptCount);

        game.Source.Emit(LiveMessage.Gift("u2", "乙", "小心心", 2));
        GiftBoostNotice notice = Assert.Single(notices);
        Assert.Equal(("小心心", 10), (notice.GiftName, notice.AttemptsAdded));
        Assert.Equal(6, game.Controller.PendingAttemptCount);

        game.FinishAnimations();
        Assert.Equal(10, game.Started.Count(a => a.Source == DecryptAttemptSource.Gift && a.Sender.UserId == "u2"));
    }

    [Fact]
    public void SixCrackedSlotsLeadThroughPicksToSettlementAndNextRound()
    {
        var config = SmallBoard(3, 3);
        config.ItemValueMultiplier = 2f;
        using var game = new GameTestKit(config, ThreeItems);
        var order = new List<string>();
        System.Action accessGranted = null;
        SettlementInfo settled = default;
        int pickedScore = 0;
        game.Controller.ItemPicked += (item, winner) => pickedScore += item.Score;
        game.Controller.AllSlotsDecrypted += done => { order.Add("granted"); accessGranted = done; };
        game.Controller.PickingStarted += n => order.Add("picking " + n);
        game.Controller.RoundSettled += info => { order.Add("settled"); settled = info; };
        game.Controller.RoundEnded += _ => order.Add("ended");
        string firstPassword = game.Controller.Password;

        for (int i = 0; i < 6; i++)
        {
            game.CrackNextSlot(i < 4 ? "u1" : "u2");
        }

        Assert.True(game.Controller.AwaitingRevealPresentation);
        accessGranted();
        Assert.True(game.Controller.IsPicking);
        foreach (PlacedItem item in game.Controller.GetClickableTargets().ToList())
        {
            Assert.True(game.Controller.PickItem(item, false));
        }

        Assert.True(game.Controller.CompletePicking());
        Assert.Equal(new[] { "granted", "picking 3", "settled", "ended" }, order);
        Assert.Equal(3, game.Controller.Board.Items.Count(i => i.IsRevealed));
        Assert.Equal(new[] { ("u1", 4, pickedScore * 8 / 6L), ("u2", 2, pickedScore * 4 / 6L) },
            settled.Contributions.Select(c => (c.UserId, c.SlotsCracked, c.Coins)));
        Assert.False(game.Controller.RoundActive);

        game.Controller.BeginNextRound();
        Assert.True(game.Controller.RoundActive);
        Assert.Equal(2, game.Controller.CurrentRound.RoundIndex);
        Assert.Equal(0, game.Controller.CurrentSlot);
        Assert.NotEqual(firstPassword, game.Controller.Password);
    }

    [Fact]
    public void StoppedGameIgnoresLiveMessagesAndStartsAgainAfterASettledRound()
    {
        using var game = new GameTestKit(SmallBoard(3, 3), ThreeItems);
        game.CrackNextSlot("u1");
        game.Controller.Stop();
        game.Started.Clear();
        game.Source.Emit("u1", "甲", game.Controller.GetSlotLetter(game.Controller.CurrentSlot).ToString());
        Assert.Empty(game.Started);

        game.Controller.Start();
        for (int i = 0; i < 6; i++)
        {
            game.CrackNextSlot("u1");
        }

        foreach (PlacedItem item in game.Controller.GetClickableTargets().ToList())
        {
            game.Controller.PickItem(item);
        }

        Assert.False(game.Controller.RoundActive);
        game.Controller.Stop();
        game.Controller.Start();
        Assert.True(game.Controller.RoundActive);
        game.CrackNextSlot("u1");
        Assert.Equal(1, game.Controller.CurrentSlot);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ForcedLimitedItemIsAmongThePickTargets(bool byPity)
    {
        var items = new List<ItemDefinition>
        {
            Item("ocean", 21000000, ItemRarity.Red, LimitedItemKind.OceanTear),
            Item("heart", 13000000, ItemRarity.Red, LimitedItemKind.HeartOfAfrica),
        };
        for (int i = 0; i < 8; i++)
        {
            items.Add(Item("plain" + i, 1000 + i));
        }

        var config = SmallBoard(8, 1);
        config.LimitedOceanTearRoundChance = byPity ? 0f : 1f;
        var spawns = new List<bool>();
        using var game = new GameTestKit(config, new ItemCatalog(items), selector: new RandomHiddenItemSelector(new System.Random(3)),
            guaranteeLimited: () => byPity, recordLimitedSpawn: spawns.Add);
        game.Controller.RoundEnded += _ => game.Controller.BeginNextRound();

        for (int round = 0; round < 5; round++)
        {
            for (int i = 0; i < 6; i++)
            {
                game.CrackNextSlot("u1");
            }

            PlacedItem target = Assert.Single(game.Controller.GetClickableTargets());
            Assert.True(target.IsLimitedItem);
            Assert.True(byPity || target.LimitedKind == LimitedItemKind.OceanTear);
            game.Controller.PickItem(target);
        }

        Assert.All(spawns, Assert.True);
    }
}
