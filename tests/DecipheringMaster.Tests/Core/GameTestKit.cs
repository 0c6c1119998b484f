using System;
using System.Collections.Generic;
using DecipheringMaster.Board;
using DecipheringMaster.Decryption;
using DecipheringMaster.Game;
using DecipheringMaster.Items;
using DecipheringMaster.Messaging;

namespace DecipheringMaster.Tests.Core;

/// <summary>按 GameInstaller 的方式组装控制器：模拟直播源、BoardFactory 每局建新棋盘。</summary>
internal sealed class GameTestKit : IDisposable
{
    public readonly MockLiveMessageSource Source = new MockLiveMessageSource();
    public readonly DecryptionGameController Controller;
    public readonly List<DecryptAttempt> Started = new List<DecryptAttempt>();

    public GameTestKit(GameConfig config, ItemCatalog catalog, int seed = 7, IRevealTargetSelector selector = null,
        Func<bool> guaranteeLimited = null, Action<bool> recordLimitedSpawn = null)
    {
        var random = new Random(seed);
        Controller = new DecryptionGameController(
            config,
            Source,
            null,
            new LetterPasswordGenerator(random),
            random,
            itemCatalog: catalog,
            boardFactory: forced => new BoardFactory(catalog, random).Create(
                config.BoardWidth, config.BoardHeight, config.ItemCount, config.MinItemScore, config.RarityWeights, null, forced),
            revealSelector: selector,
            shouldGuaranteeLimitedSpawn: guaranteeLimited,
            recordLimitedBoardSpawn: recordLimitedSpawn);
        Controller.AttemptStarted += Started.Add;
        Controller.Start();
    }

    public static ItemDefinition Item(string id, int score, ItemRarity rarity = ItemRarity.Blue,
        LimitedItemKind kind = LimitedItemKind.None, int width = 1, int height = 1, int minScore = 0, int maxScore = 0)
        => new ItemDefinition(id, id, score, score.ToString(), rarity, rarity.ToString(), width, height, "Gifts/" + id, minScore, maxScore, kind);

    public static GameConfig SmallBoard(int itemCount, int revealsPerWin) => new GameConfig
    {
        BoardWidth = 4,
        BoardHeight = 4,
        ItemCount = itemCount,
        RevealsPerWin = revealsPerWin,
        LimitedHeartOfAfricaRoundChance = 0f,
        LimitedOceanTearRoundChance = 0f,
    };

    /// <summary>像画面那样把排队的破译动画逐个播完。</summary>
    public void FinishAnimations()
    {
        for (int i = 0; i < 200 && Controller.PendingAttemptCount > 0; i++)
        {
            Controller.CompleteActiveAttempt();
        }
    }

    /// <summary>用户发出第一个未解槽位的正确字母并播完动画。</summary>
    public void CrackNextSlot(string userId)
    {
        Source.Emit(userId, "观众" + userId, Controller.GetSlotLetter(Controller.CurrentSlot).ToString());
        FinishAnimations();
    }

    public void Dispose() => Controller.Dispose();
}
