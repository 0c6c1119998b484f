using DecipheringMaster.Items;

namespace DecipheringMaster.Game
{
    /// <summary>一局的参数；GameInstaller 从 settings.json 填写，运行中可改概率与倍率。</summary>
    public sealed class GameConfig
    {
        public int BoardWidth = 7;
        public int BoardHeight = 7;
        public int ItemCount = 10;
        public int MinItemScore;
        public ItemRarityWeights RarityWeights = new ItemRarityWeights(41, 60, 58, 81, 89, 74);

        /// <summary>结算时物品分数乘以此倍率。</summary>
        public float ItemValueMultiplier = 1.5f;

        public float GiftDecryptCorrectChance = 0.06f;
        public float LikeDecryptCorrectChance = 0.02f;
        public float ChatDecryptCorrectChance = 0.25f;
        public float DecryptAnimationSpeedMultiplier = 1f;

        /// <summary>简单模式：密码字母只从 EasyPasswordLetterPool 中取。</summary>
        public bool DecryptionEasyMode;
        public string EasyPasswordLetterPool = "ABCDEF";

        /// <summary>每局强制出现「非洲之心」/「海洋之泪」的概率（0..1）。</summary>
        public float LimitedHeartOfAfricaRoundChance = 0.05f;
        public float LimitedOceanTearRoundChance = 0.05f;

        /// <summary>破译成功后赢家可翻开的物品数。</summary>
        public int RevealsPerWin = 3;
    }

    public enum GamePhase
    {
        Decrypting,
        AccessGranted,
        Unboxing,
        Settling,
    }

    public enum DecryptAttemptSource
    {
        Chat,
        Like,
        Gift,
    }
}
