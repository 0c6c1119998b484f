using System;
using System.Collections.Generic;
using System.Linq;
using DecipheringMaster.Board;
using DecipheringMaster.Decryption;
using DecipheringMaster.Game;
using DecipheringMaster.Items;
using DecipheringMaster.Messaging;
using Xunit;
using static DecipheringMaster.Tests.Core.GameTestKit;

namespace DecipheringMaster.Tests.Core;

public sealed class CoreRuleTests
{
    private static readonly ItemCatalog Mixed = new ItemCatalog(new[]
    {
        Item("cheap", 50, ItemRarity.White),
        Item("blue", 5000, ItemRarity.Blue, width: 2, height: 1),
        Item("ranged", 0, ItemRarity.Gold, minScore: 3000, maxScore: 9000),
        Item("big", 8000, ItemRarity.Purple, width: 2, height: 2),
        Item("banned", 7000, ItemRarity.Gold),
        Item("ocean", 21000000, ItemRarity.Red, LimitedItemKind.OceanTear),
    });

    [Fact]
    public void BoardFactoryPlacesAllowedItemsWithoutOverlap()
    {
        var weights = new ItemRarityWeights(100, 0, 1, 1, 1, 0);
        BoardGrid board = new BoardFactory(Mixed, new Random(1))
            .Create(5, 4, 7, 1000, weights, d => d.Id != "banned", LimitedItemKind.OceanTear);

        Assert.Equal((5, 4, 7), (board.Width, board.Height, board.Items.Count));
        Coord[] cells = board.Items.SelectMany(i => i.OccupiedCells).ToArray();
        Assert.Equal(cells.Length, cells.Distinct().Count());
        Assert.All(cells, c => Assert.True(c.X >= 0 && c.X < 5 && c.Y >= 0 && c.Y < 4));
        Assert.Single(board.Items, i => i.LimitedKind == LimitedItemKind.OceanTear);
        Assert.All(board.Items, i =>
        {
            Assert.True(i.Score >= 1000);
            i.Reveal();
            Assert.True(i.TryGetDefinition(out ItemDefinition d));
            Assert.NotEqual("banned", d.Id);
            Assert.InRange(i.Score, d.MinScore, d.MaxScore);
        });
        Assert.Equal(0, board.AvailableItemCount);
        board.ResetReveals();
        Assert.Equal(7, board.AvailableItemCount);
    }

    [Fact]
    public void BoardFactoryStopsWhenNothingFitsOrNoWeightApplies()
    {
        var onlyBig = new ItemCatalog(new[] { Item("big", 8000, ItemRarity.Purple, width: 2, height: 2) });
        Assert.Single(new BoardFactory(onlyBig, new Random(1)).Create(3, 2, 9, 0, null, null, null).Items);
        var redOnly = new ItemRarityWeights(0, 0, 0, 0, 0, 1);
        Assert.Empty(new BoardFactory(onlyBig, new Random(1)).Create(4, 4, 3, 0, redOnly, null, null).Items);
    }

    [Fact]
    public void SelectorsPickOnlyHiddenItems()
    {
        var catalog = new ItemCatalog(Enumerable.Range(0, 6).Select(i => Item("i" + i, 100 + i)));
        BoardGrid board = new BoardFactory(catalog, new Random(4)).Create(3, 3, 9, 0, null, null, null);
        List<PlacedItem> reading = board.Items.OrderBy(i => i.Origin.Y).ThenBy(i => i.Origin.X).ToList();
        reading[0].Reveal();
        reading[4].Reveal();
        var winner = LiveMessage.Chat("u1", "甲", "A");

        IReadOnlyList<PlacedItem> random = new RandomHiddenItemSelector(new Random(1)).SelectTargets(board, winner, 5);
        Assert.Equal(5, random.Distinct().Count());
        Assert.All(random, i => Assert.False(i.IsRevealed));
        Assert.Equal(7, new RandomHiddenItemSelector(new Random(1)).SelectTargets(board, winner, 20).Count);

        var hiddenInOrder = reading.Where(i => !i.IsRevealed).ToList();
        Assert.Equal(hiddenInOrder.Take(3), new SequentialItemSelector(new Random(1), 1).SelectTargets(board, winner, 3));
        IReadOnlyList<PlacedItem> windowed = new SequentialItemSelector(new Random(2), 2).SelectTargets(board, winner, 2);
        Assert.Contains(windowed[0], hiddenInOrder.Take(2));
        Assert.Contains(windowed[1], hiddenInOrder.Take(3));
        Assert.Empty(new SequentialItemSelector(new Random(1), 3).SelectTargets(null, winner, 3));
    }

    [Theory]
    [InlineData("爱心", 2, 10)]
    [InlineData("关闭的礼物", 1, 0)]
    public void GiftTableCountsAttemptsThroughAliases(string gift, int count, int attempts)
    {
        GiftDecryptionTable table = GiftDecryptionTable.Default;
        table.AddAlias("爱心", "小心心");
        table.AddGift("关闭的礼物", 0);

        Assert.Equal(attempts, table.AttemptsForGift(gift, count));
    }

    [Fact]
    public void GiftTableResolvesNames()
    {
        var table = new GiftDecryptionTable();
        table.AddGift("棒棒糖", 2);
        table.AddAlias("lollipop", "棒棒糖");

        Assert.Equal("棒棒糖", table.ResolveGiftName("LOLLIPOP"));
    }

    [Fact]
    public void PasswordsAreSixLettersAndWrongLettersDiffer()
    {
        var generator = new LetterPasswordGenerator(new Random(9));
        for (int i = 0; i < 50; i++)
        {
            Assert.Matches("^[A-Z]{6}$", generator.Next(false, "XY"));
            Assert.Matches("^[XY]{6}$", generator.Next(true, "xy"));
        }

        var random = new Random(2);
        for (char c = 'A'; c <= 'Z'; c++)
        {
            for (int i = 0; i < 20; i++)
            {
                char wrong = LetterPasswordGenerator.RandomWrongLetter(random, c);
                Assert.InRange(wrong, 'A', 'Z');
                Assert.NotEqual(c, wrong);
            }
        }
    }
}
