namespace DecipheringMaster.Items
{
    /// <summary>物品稀有度，按白、绿、蓝、紫、金、红排列（与 ItemRarityWeights 同序）。</summary>
    public enum ItemRarity
    {
        White,
        Green,
        Blue,
        Purple,
        Gold,
        Red,

        // 拆箱界面沿用的旧称，与绿…红同值。
        Common = Green,
        Rare = Blue,
        Epic = Purple,
        Legendary = Gold,
        Mythic = Red,
    }

    /// <summary>限定物品种类。</summary>
    public enum LimitedItemKind
    {
        None,
        OceanTear,
        HeartOfAfrica,
    }
}
