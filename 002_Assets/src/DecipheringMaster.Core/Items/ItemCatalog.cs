/*
 * Builds item catalogs from a sequence of ItemDefinition values, and models sampling weights per
 * rarity. ItemCatalog copies the definitions into its own list and exposes that list read-only.
 * Default builds a fixed table of entries in code, lets RecoveredItemCatalog.AppendMissingItems
 * work on that same list, and then wraps the result. ItemRarityWeights is separate from the
 * catalog: it holds six non-negative weights, indexed by the integer value of ItemRarity and
 * summed on demand. The two types share no state, so combining catalog rarities with weights is
 * left to callers.
 */
using System.Collections.Generic;

namespace DecipheringMaster.Items
{
    /// <summary>
    /// 可复用的物品目录。它是目录中全部定义的快照，不依赖 Unity API。
    /// 真生成的物品、展示图标和基础稀有度都来自固定目录，不读取 data 文件夹。
    /// </summary>
    public sealed class ItemCatalog
    {
        /// <summary>
        /// This is a private copy made at construction, and the catalog offers no way to add or
        /// remove entries afterwards.
        /// </summary>
        private readonly List<ItemDefinition> _items;

        /// <summary>对外暴露的物品目录。</summary>
        public IReadOnlyList<ItemDefinition> Items => _items;

        /// <summary>使用外部传入的物品列表创建 ItemCatalog。</summary>
        public ItemCatalog(IEnumerable<ItemDefinition> items)
        {
            // Because the sequence is copied, later changes to the caller's collection don't reach
            // the catalog. A null argument throws from the List constructor, and an empty sequence
            // gives an empty catalog.
            _items = new List<ItemDefinition>(items);
        }

        // -----------------------------------------------------------------
        // 默认物品目录 —— 硬编码
        // -----------------------------------------------------------------
        public static ItemCatalog Default
        {
            // Each read rebuilds every entry and returns a new ItemCatalog, so separate reads
            // share no instances.
            get
            {
                var items = new List<ItemDefinition>();

                // Arguments are positional. Only the first two entries pass the trailing 0, 0 and
                // a LimitedItemKind value, so their order must match the ItemDefinition
                // constructor exactly.
                items.Add(new ItemDefinition("gift_001", "海洋之泪", 21762188, "约 21,762,188", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_001", 0, 0, LimitedItemKind.OceanTear));
                items.Add(new ItemDefinition("gift_002", "非洲之心", 13798384, "约 13,798,384", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_002", 0, 0, LimitedItemKind.HeartOfAfrica));
                items.Add(new ItemDefinition("gift_003", "复苏呼吸机", 9483636, "约 9,483,636", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_003"));
                // Entries that pass two trailing integers use their midpoint as the third
                // argument, e.g. (2373262 + 6000000) / 2 = 4186631.
                items.Add(new ItemDefinition("gift_004", "ECMO", 4186631, "约 2,373,262–6,000,000", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_004", 2373262, 6000000));
                items.Add(new ItemDefinition("gift_005", "纵横", 3657362, "约 3,657,362", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_005"));
                items.Add(new ItemDefinition("gift_006", "万金泪冠", 3404532, "约 3,404,532", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_006"));
                items.Add(new ItemDefinition("gift_007", "微型反应炉", 3381974, "约 3,381,974", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_007"));
                items.Add(new ItemDefinition("gift_008", "装甲车电池", 2639007, "约 2,639,007", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_008"));
                items.Add(new ItemDefinition("gift_009", "强化碳纤维板", 2264311, "约 2,264,311", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_009"));
                items.Add(new ItemDefinition("gift_010", "印象派名画", 2200000, "约 2,200,000", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_010"));
                items.Add(new ItemDefinition("gift_011", "便携军用雷达", 2154765, "约 2,154,765", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_011"));
                items.Add(new ItemDefinition("gift_012", "主战坦克模型", 2142119, "约 2,142,119", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_012"));
                items.Add(new ItemDefinition("gift_013", "绝密服务器", 2080379, "约 2,080,379", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_013"));
                items.Add(new ItemDefinition("gift_014", "曼德尔超算单元", 2029029, "约 2,029,029", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_014"));
                items.Add(new ItemDefinition("gift_015", "扫拖一体机器人", 1933703, "约 1,933,703", ItemRarity.Red, "红色/大红", 3, 3, "Gifts/gift_015"));
                items.Add(new ItemDefinition("gift_016", "动力电池组", 1653136, "约 1,653,136", ItemRarity.Red, "红色/大红", 3, 4, "Gifts/gift_016"));
                items.Add(new ItemDefinition("gift_017", "高速磁盘阵列", 1559329, "约 1,559,329", ItemRarity.Red, "红色/大红", 3, 4, "Gifts/gift_017"));
                items.Add(new ItemDefinition("gift_018", "自动体外除颤器", 1541706, "约 1,541,706", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_018"));
                items.Add(new ItemDefinition("gift_019", "飞行记录仪", 1529030, "约 1,529,030", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_019"));
                items.Add(new ItemDefinition("gift_020", "军用炮弹", 1459184, "约 1,459,184", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_020"));
                items.Add(new ItemDefinition("gift_021", "笔记本电脑", 1450111, "约 1,450,111", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_021"));
                items.Add(new ItemDefinition("gift_022", "刀片服务器", 1440240, "约 1,440,240", ItemRarity.Red, "红色/大红", 3, 4, "Gifts/gift_022"));
                items.Add(new ItemDefinition("gift_023", "云存储阵列", 1389546, "约 1,389,546", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_023"));
                items.Add(new ItemDefinition("gift_024", "强力吸尘器", 1379738, "约 1,379,738", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_024"));
                items.Add(new ItemDefinition("gift_025", "步战车模型", 1317112, "约 1,317,112", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_025"));
                items.Add(new ItemDefinition("gift_026", "雷斯的留声机", 1282036, "约 1,282,036", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_026"));
                items.Add(new ItemDefinition("gift_027", "医疗机械人", 1265066, "约 1,265,066", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_027"));
                items.Add(new ItemDefinition("gift_028", "军用电台", 1063816, "约 1,063,816", ItemRarity.Red, "红色/大红", 2, 2, "Gifts/gift_028"));
                items.Add(new ItemDefinition("gift_029", "军用信息终端", 905135, "约 905,135", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_029"));
                items.Add(new ItemDefinition("gift_030", "滑膛枪展品", 702590, "约 702,590", ItemRarity.Red, "红色/大红", 2, 2, "Gifts/gift_030"));
                items.Add(new ItemDefinition("gift_031", "摄影机", 619968, "约 619,968", ItemRarity.Red, "红色/大红", 2, 2, "Gifts/gift_031"));
                items.Add(new ItemDefinition("gift_032", "天圆地方", 578433, "约 578,433", ItemRarity.Red, "红色/大红", 2, 2, "Gifts/gift_032"));
                items.Add(new ItemDefinition("gift_033", "军用无人机", 551235, "约 551,235", ItemRarity.Red, "红色/大红", 2, 2, "Gifts/gift_033"));
                items.Add(new ItemDefinition("gift_034", "已封存音源", 530000, "约 530,000", ItemRarity.Red, "红色/大红", 2, 2, "Gifts/gift_034"));
                // The same midpoint rule applies with the half rounded up: (175607 + 500000) / 2 =
                // 337803.5, stored as 337804. This entry also breaks the descending order of the
                // third argument, so list order is not a ranking and anything that needs one must
                // sort.
                items.Add(new ItemDefinition("gift_035", "钻石鱼子酱", 337804, "约 175,607–500,000", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_035", 175607, 500000));
                items.Add(new ItemDefinition("gift_036", "呼吸机", 447606, "约 447,606", ItemRarity.Red, "红色/大红", 2, 2, "Gifts/gift_036"));
                items.Add(new ItemDefinition("gift_037", "军用控制终端", 388595, "约 388,595", ItemRarity.Red, "红色/大红", 1, 2, "Gifts/gift_037"));
                items.Add(new ItemDefinition("gift_038", "棘龙爪化石", 350040, "约 350,040", ItemRarity.Red, "红色/大红", 1, 2, "Gifts/gift_038"));
                items.Add(new ItemDefinition("gift_039", "奥莉薇娅香槟", 340710, "约 340,710", ItemRarity.Red, "红色/大红", 1, 2, "Gifts/gift_039"));
                items.Add(new ItemDefinition("gift_040", "显卡", 335213, "约 335,213", ItemRarity.Red, "红色/大红", 1, 2, "Gifts/gift_040"));
                items.Add(new ItemDefinition("gift_041", "万足金条", 333903, "约 333,903", ItemRarity.Red, "红色/大红", 1, 2, "Gifts/gift_041"));
                items.Add(new ItemDefinition("gift_042", "潮汐监狱地图-4", 310249, "约 310,249", ItemRarity.Red, "红色/大红", 1, 2, "Gifts/gift_042"));
                // Label strings are passed alongside the ItemRarity value and nothing here ties
                // the two together. Gold entries carry two different labels (compare gift_057),
                // and so do Red ones (compare gift_049).
                items.Add(new ItemDefinition("gift_043", "珠宝头冠", 300000, "约 300,000", ItemRarity.Gold, "橙色/金色", 1, 3, "Gifts/gift_043"));
                items.Add(new ItemDefinition("gift_044", "量子存储", 277293, "约 277,293", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_044"));
                items.Add(new ItemDefinition("gift_045", "马赛克灯台", 250000, "约 250,000", ItemRarity.Purple, "紫色", 2, 3, "Gifts/gift_045"));
                items.Add(new ItemDefinition("gift_046", "实验数据", 240258, "约 240,258", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_046"));
                items.Add(new ItemDefinition("gift_047", "赛伊德的怀表", 216831, "约 216,831", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_047"));
                items.Add(new ItemDefinition("gift_048", "名贵机械表", 212469, "约 212,469", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_048"));
                items.Add(new ItemDefinition("gift_049", "鎏金卡牌", 210000, "约 210,000", ItemRarity.Red, "红色/小红", 1, 1, "Gifts/gift_049"));
                items.Add(new ItemDefinition("gift_050", "电子脚镣", 210000, "约 210,000", ItemRarity.Red, "红色/小红", 1, 1, "Gifts/gift_050"));
                items.Add(new ItemDefinition("gift_051", "荷美尔陶俑", 200000, "约 200,000", ItemRarity.Gold, "橙色/金色", 1, 2, "Gifts/gift_051"));
                items.Add(new ItemDefinition("gift_052", "卫星电话", 200000, "约 200,000", ItemRarity.Gold, "橙色/金色", 1, 2, "Gifts/gift_052"));
                items.Add(new ItemDefinition("gift_053", "蓝宝石龙舌兰", 180000, "约 180,000", ItemRarity.Gold, "橙色/金色", 1, 2, "Gifts/gift_053"));
                items.Add(new ItemDefinition("gift_054", "心脏支架", 180000, "约 180,000", ItemRarity.Gold, "橙色/金色", 1, 2, "Gifts/gift_054"));
                items.Add(new ItemDefinition("gift_055", "Alpha 脑机实验数据-渡鸦", 176032, "约 176,032", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_055"));
                items.Add(new ItemDefinition("gift_056", "生化培养箱", 130000, "约 130,000", ItemRarity.Purple, "紫色", 2, 2, "Gifts/gift_056"));
                items.Add(new ItemDefinition("gift_057", "陆军万用表", 70000, "约 70,000", ItemRarity.Gold, "金色", 1, 1, "Gifts/gift_057"));
                items.Add(new ItemDefinition("gift_058", "鳄鱼蛋", 30000, "约 30,000", ItemRarity.Purple, "紫色", 1, 1, "Gifts/gift_058"));
                // Ids jump from gift_058 to gift_066 and skip more numbers later, so entries must
                // be found by id, not by position. Midpoint again: (375736 + 1490000) / 2 =
                // 932868.
                items.Add(new ItemDefinition("gift_066", "高级咖啡豆", 932868, "约 375,736–1,490,000", ItemRarity.Red, "红色/大红", 1, 1, "Gifts/gift_066", 375736, 1490000));
                items.Add(new ItemDefinition("gift_067", "克劳狄乌斯半身像", 1326548, "约 1,326,548", ItemRarity.Red, "红色/大红", 2, 3, "Gifts/gift_067"));
                items.Add(new ItemDefinition("gift_082", "定位接收机", 200000, "约 200,000", ItemRarity.Red, "红色/小红", 1, 1, "Gifts/gift_082"));
                items.Add(new ItemDefinition("gift_084", "军用网路模块", 65000, "约 65,000", ItemRarity.Gold, "金色", 1, 1, "Gifts/gift_084"));
                // Midpoint: (45000 + 50000) / 2 = 47500.
                items.Add(new ItemDefinition("gift_086", "热像仪", 47500, "约 45,000–50,000", ItemRarity.Purple, "紫色", 1, 1, "Gifts/gift_086", 45000, 50000));
                items.Add(new ItemDefinition("gift_087", "卡尺", 15000, "约 15,000", ItemRarity.Blue, "蓝色", 1, 1, "Gifts/gift_087"));
                items.Add(new ItemDefinition("gift_088", "罐头", 15000, "约 15,000", ItemRarity.Blue, "蓝色", 1, 1, "Gifts/gift_088"));

                // The list is passed by reference, so whatever this call adds or changes is
                // included in the catalog built next. It runs after the fixed entries, so those
                // come first in Items.
                RecoveredItemCatalog.AppendMissingItems(items);

                // The constructor copies the list again, and the local list is not kept.
                return new ItemCatalog(items);
            }
        }
    }

    /// <summary>把稀有度等级映射到抽样权重的不可变分布。忽略非法索引。</summary>
    public sealed class ItemRarityWeights
    {
        /// <summary>
        /// The array always has length six, one slot per rarity in constructor order, and no slot
        /// is ever negative.
        /// </summary>
        private readonly int[] _weights;

        /// <summary>按白、绿、蓝、紫、金、红顺序创建六种已知稀有度的权重。</summary>
        public ItemRarityWeights(int white, int green, int blue, int purple, int gold, int red)
        {
            // Negative inputs are clamped to 0: (10, 0, -5, 3, 0, 2) stores 10, 0, 0, 3, 0, 2,
            // which totals 15.
            _weights = new[]
            {
                System.Math.Max(0, white),
                System.Math.Max(0, green),
                System.Math.Max(0, blue),
                System.Math.Max(0, purple),
                System.Math.Max(0, gold),
                System.Math.Max(0, red)
            };
        }

        /// <summary>返回给定稀有度的权重，不命中时返回 0。</summary>
        public int GetWeight(ItemRarity rarity)
        {
            // The enum's integer value is used directly as the slot index, so the intended weight
            // comes back only if ItemRarity's values run 0 to 5 in white-to-red order.
            int index = (int)rarity;
            // Values outside 0 to 5, such as an undefined enum value cast in, get weight 0 rather
            // than throwing.
            if (index < 0 || index >= _weights.Length)
            {
                return 0;
            }

            return _weights[index];
        }

        /// <summary>所有非负权重之和。</summary>
        public int TotalWeight
        {
            get
            {
                // The total is recomputed on every read with no caching. Since every slot is
                // clamped at construction, it is zero only when all six weights are zero.
                int total = 0;
                foreach (int weight in _weights)
                {
                    total += weight;
                }

                return total;
            }
        }

        /// <summary>当总权重为正时返回 true。</summary>
        public bool HasAnyPositiveWeight => TotalWeight > 0;
    }
}
