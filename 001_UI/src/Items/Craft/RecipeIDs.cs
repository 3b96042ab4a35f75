namespace Items.Craft
{
    /// <summary>
    /// CSVの製作ページと対応させるためのレシピID。
    /// </summary>
    public static class RecipeIDs
    {
        /// <summary>未設定クラフター状態を表すレシピID。製作対象には含めない。</summary>
        public const string CrafterNoneTag = "CrafterNoneTag";

        /// <summary>未設定サモナー状態を表すレシピID。製作対象には含めない。</summary>
        public const string SummonerNoneTag = "SummonerNoneTag";

        /// <summary>未設定スメルター状態を表すレシピID。製作対象には含めない。</summary>
        public const string SmelterNoneTag = "SmelterNoneTag";

        /// <summary>未設定ケアテイカー状態を表すレシピID。製作対象には含めない。</summary>
        public const string CaretakerNoneTag = "CaretakerNoneTag";

        /// <summary>未設定ファーマー状態を表すレシピID。製作対象には含めない。</summary>
        public const string FarmerNoneTag = "FarmerNoneTag";

        /// <summary>アダマンタイト</summary>
        public const string Adamantite = "Adamantite";
        /// <summary>ミスリル</summary>
        public const string Mythril = "Mythril";
        /// <summary>オリハルコン</summary>
        public const string Orichalcum = "Orichalcum";
        /// <summary>コイン</summary>
        public const string Coin = "Coin";
        /// <summary>ニトロ</summary>
        public const string Nitro = "Nitro";
        /// <summary>ツルハシ</summary>
        public const string Pickaxe = "Pickaxe";
        /// <summary>ソーダ</summary>
        public const string Soda = "Soda";
        /// <summary>アルカリ</summary>
        public const string Lye = "Lye";
        /// <summary>肥料</summary>
        public const string Compost = "Compost";
        /// <summary>宝石粉</summary>
        public const string GemPowder = "GemPowder";
        /// <summary>レモネード</summary>
        public const string Lemonade = "Lemonade";
        /// <summary>火薬</summary>
        public const string Gunpowder = "Gunpowder";
        /// <summary>鉄の板</summary>
        public const string Iron = "Iron";
        /// <summary>水銀</summary>
        public const string Mercury = "Mercury";
        /// <summary>金の板</summary>
        public const string Gold = "Gold";
        /// <summary>分配機</summary>
        public const string Splitter = "Splitter";
        /// <summary>魔法</summary>
        public const string Magic = "Magic";
        /// <summary>鉄鉱石</summary>
        public const string IronOre = "IronOre";
        /// <summary>硫黄</summary>
        public const string Sulfur = "Sulfur";
        /// <summary>燃料</summary>
        public const string Fuel = "Fuel";
        /// <summary>遺物Co</summary>
        public const string RelicCobalt = "RelicCobalt";
        /// <summary>遺物Ru</summary>
        public const string RelicRuby = "RelicRuby";
        /// <summary>遺物Am</summary>
        public const string RelicAmethyst = "RelicAmethyst";
        /// <summary>遺物Jd</summary>
        public const string RelicJade = "RelicJade";
        /// <summary>クラフター</summary>
        public const string Crafter = "Crafter";
        /// <summary>スメルター</summary>
        public const string Smelter = "Smelter";
        /// <summary>サモナー</summary>
        public const string Summoner = "Summoner";
        /// <summary>トランスポーター</summary>
        public const string Transporter = "Transporter";
        /// <summary>ワーカー</summary>
        public const string Worker = "Worker";

        // --- 特殊ミッション用 -------------------
        /// <summary>ロイヤルストレートフラッシュ</summary>
        public const string RoyalStraightFlush = "RoyalStraightFlush";

        /// <summary>魔力から現金へのクラフト</summary>
        public const string MagicToCash = "MagicToCash";

        /// <summary>サモナーの速度アップ</summary>
        public const string SummonerSpeed = "SummonerSpeed";

        /// <summary>偽コインクラフト</summary>
        public const string FakeCoin = "FakeCoin";

        /// <summary>偽印鑑クラフト</summary>
        public const string FakeStamp = "FakeStamp";

        /// <summary>材料が不要な薬品クラフト</summary>
        public const string FreeChemical = "FreeChemical";

        /// <summary>精錬時間が経過と共に短くなっていくスメルター</summary>
        public const string SmelterSpeedByTime = "SmelterSpeedByTime";

        /// <summary>デバッグ用Recipe1</summary>
        public const string Debug1 = "Debug1";

        /// <summary>デバッグ用Recipe2</summary>
        public const string Debug2 = "Debug2";

        /// <summary>デバッグ用Recipe3</summary>
        public const string Debug3 = "Debug3";

        /// <summary>デバッグ用Recipe4</summary>
        public const string Debug4 = "Debug4";

        /// <summary>デバッグ用Recipe5</summary>
        public const string Debug5 = "Debug5";
    
        // --- トレードスメルター用
        /// <summary>トレードスメルター：木/きのこ/ 無印スメルター</summary>
        public const string TradeSmelterWoodMushroom = "TradeSmelterWoodMushroom";

        /// <summary>トレードスメルター：透明/きのこ/ 無印スメルター</summary>
        public const string TradeSmelterNoneMushroom = "TradeSmelterNoneMushroom";

        /// <summary>トレードスメルター：鉄鉱石/岩塩/ 無印スメルター</summary>
        public const string TradeSmelterIronOreSalt = "TradeSmelterIronOreSalt";

        /// <summary>トレードスメルター：薬品/岩塩/ 無印スメルター</summary>
        public const string TradeSmelterChemicalSalt = "TradeSmelterChemicalSalt";

        /// <summary>トレードスメルター：金鉱石/硫黄/ 無印スメルター</summary>
        public const string TradeSmelterGoldSulfur = "TradeSmelterGoldSulfur";

        /// <summary>トレードスメルター：薬品/硫黄/ 無印スメルター</summary>
        public const string TradeSmelterChemicalSulfur = "TradeSmelterChemicalSulfur";

        /// <summary>トレードスメルター：鉄鉱石/辰砂/ 無印スメルター</summary>
        public const string TradeSmelterIronOreCinnabar = "TradeSmelterIronOreCinnabar";

        /// <summary>トレードスメルター：薬品/辰砂/ 無印スメルター</summary>
        public const string TradeSmelterChemicalCinnabar = "TradeSmelterChemicalCinnabar";

        /// <summary>トレードスメルター：建材レモン/透明/無印スメルター</summary>
        public const string TradeSmelterConstructionLemonade = "TradeSmelterConstructionLemonade";

        /// <summary>トレードスメルター：食材レモン/透明/無印スメルター</summary>
        public const string TradeSmelterGroceryLemonade = "TradeSmelterGroceryLemonade";

        /// <summary>トレードスメルター：嗜好品レモン/透明/無印スメルター</summary>
        public const string TradeSmelterLuxuryLemonade = "TradeSmelterLuxuryLemonade";

        /// <summary>トレードスメルター：肥料レモン/透明/無印スメルター</summary>
        public const string TradeSmelterFertilizerLemonade = "TradeSmelterFertilizerLemonade";

        /// <summary>トレードスメルター：薬品レモン/透明/無印スメルター</summary>
        public const string TradeSmelterChemicalLemonade = "TradeSmelterChemicalLemonade";

        /// <summary>トレードスメルター：魔力レモン/透明/無印スメルター</summary>
        public const string TradeSmelterMagicLemonade = "TradeSmelterMagicLemonade";

        /// <summary>トレードスメルター：燃料レモン/透明/無印スメルター</summary>
        public const string TradeSmelterFuelLemonade = "TradeSmelterFuelLemonade";

        /// <summary>トレードスメルター：建材コンベア/透明/無印スメルター</summary>
        public const string TradeSmelterConstructionConveyor = "TradeSmelterConstructionConveyor";

        /// <summary>トレードスメルター：食材コンベア/透明/無印スメルター</summary>
        public const string TradeSmelterGroceryConveyor = "TradeSmelterGroceryConveyor";

        /// <summary>トレードスメルター：嗜好品コンベア/透明/無印スメルター</summary>
        public const string TradeSmelterLuxuryConveyor = "TradeSmelterLuxuryConveyor";

        /// <summary>トレードスメルター：肥料コンベア/透明/無印スメルター</summary>
        public const string TradeSmelterFertilizerConveyor = "TradeSmelterFertilizerConveyor";

        /// <summary>トレードスメルター：薬品コンベア/透明/無印スメルター</summary>
        public const string TradeSmelterChemicalConveyor = "TradeSmelterChemicalConveyor";

        /// <summary>トレードスメルター：魔力コンベア/透明/無印スメルター</summary>
        public const string TradeSmelterMagicConveyor = "TradeSmelterMagicConveyor";

        /// <summary>トレードスメルター：燃料コンベア/透明/無印スメルター</summary>
        public const string TradeSmelterFuelConveyor = "TradeSmelterFuelConveyor";

        /// <summary>トレードスメルター：建材堆肥/透明/無印スメルター</summary>
        public const string TradeSmelterConstructionCompost = "TradeSmelterConstructionCompost";

        /// <summary>トレードスメルター：食材堆肥/透明/無印スメルター</summary>
        public const string TradeSmelterGroceryCompost = "TradeSmelterGroceryCompost";

        /// <summary>トレードスメルター：嗜好品堆肥/透明/無印スメルター</summary>
        public const string TradeSmelterLuxuryCompost = "TradeSmelterLuxuryCompost";

        /// <summary>トレードスメルター：肥料堆肥/透明/無印スメルター</summary>
        public const string TradeSmelterFertilizerCompost = "TradeSmelterFertilizerCompost";

        /// <summary>トレードスメルター：薬品堆肥/透明/無印スメルター</summary>
        public const string TradeSmelterChemicalCompost = "TradeSmelterChemicalCompost";

        /// <summary>トレードスメルター：魔力堆肥/透明/無印スメルター</summary>
        public const string TradeSmelterMagicCompost = "TradeSmelterMagicCompost";

        /// <summary>トレードスメルター：燃料堆肥/透明/無印スメルター</summary>
        public const string TradeSmelterFuelCompost = "TradeSmelterFuelCompost";

        /// <summary>トレードスメルター：建材宝石粉/透明/無印スメルター</summary>
        public const string TradeSmelterConstructionGemPowder = "TradeSmelterConstructionGemPowder";

        /// <summary>トレードスメルター：食材宝石粉/透明/無印スメルター</summary>
        public const string TradeSmelterGroceryGemPowder = "TradeSmelterGroceryGemPowder";

        /// <summary>トレードスメルター：嗜好品宝石粉/透明/無印スメルター</summary>
        public const string TradeSmelterLuxuryGemPowder = "TradeSmelterLuxuryGemPowder";

        /// <summary>トレードスメルター：肥料宝石粉/透明/無印スメルター</summary>
        public const string TradeSmelterFertilizerGemPowder = "TradeSmelterFertilizerGemPowder";

        /// <summary>トレードスメルター：薬品宝石粉/透明/無印スメルター</summary>
        public const string TradeSmelterChemicalGemPowder = "TradeSmelterChemicalGemPowder";

        /// <summary>トレードスメルター：魔力宝石粉/透明/無印スメルター</summary>
        public const string TradeSmelterMagicGemPowder = "TradeSmelterMagicGemPowder";

        /// <summary>トレードスメルター：燃料宝石粉/透明/無印スメルター</summary>
        public const string TradeSmelterFuelGemPowder = "TradeSmelterFuelGemPowder";

        /// <summary>トレードスメルター：建材アルカリ/透明/無印スメルター</summary>
        public const string TradeSmelterConstructionLye = "TradeSmelterConstructionLye";

        /// <summary>トレードスメルター：食材アルカリ/透明/無印スメルター</summary>
        public const string TradeSmelterGroceryLye = "TradeSmelterGroceryLye";

        /// <summary>トレードスメルター：嗜好品アルカリ/透明/無印スメルター</summary>
        public const string TradeSmelterLuxuryLye = "TradeSmelterLuxuryLye";

        /// <summary>トレードスメルター：肥料アルカリ/透明/無印スメルター</summary>
        public const string TradeSmelterFertilizerLye = "TradeSmelterFertilizerLye";

        /// <summary>トレードスメルター：薬品アルカリ/透明/無印スメルター</summary>
        public const string TradeSmelterChemicalLye = "TradeSmelterChemicalLye";

        /// <summary>トレードスメルター：魔力アルカリ/透明/無印スメルター</summary>
        public const string TradeSmelterMagicLye = "TradeSmelterMagicLye";

        /// <summary>トレードスメルター：燃料アルカリ/透明/無印スメルター</summary>
        public const string TradeSmelterFuelLye = "TradeSmelterFuelLye";

        /// <summary>トレードスメルター：コンベアアルカリ/透明/無印スメルター</summary>
        public const string TradeSmelterConveyorLye = "TradeSmelterConveyorLye";

        /// <summary>トレードスメルター：ワーカーから</summary>
        public const string TradeSmelterFromWorker = "TradeSmelterFromWorker";

        /// <summary>トレードスメルター：トランスポーターから</summary>
        public const string TradeSmelterFromTransporter = "TradeSmelterFromTransporter";

        /// <summary>トレードスメルター：建材ソーダ/透明/無印スメルター</summary>
        public const string TradeSmelterConstructionSoda = "TradeSmelterConstructionSoda";

        /// <summary>トレードスメルター：食材ソーダ/透明/無印スメルター</summary>
        public const string TradeSmelterGrocerySoda = "TradeSmelterGrocerySoda";

        /// <summary>トレードスメルター：嗜好品ソーダ/透明/無印スメルター</summary>
        public const string TradeSmelterLuxurySoda = "TradeSmelterLuxurySoda";

        /// <summary>トレードスメルター：肥料ソーダ/透明/無印スメルター</summary>
        public const string TradeSmelterFertilizerSoda = "TradeSmelterFertilizerSoda";

        /// <summary>トレードスメルター：魔力ソーダ/透明/無印スメルター</summary>
        public const string TradeSmelterMagicSoda = "TradeSmelterMagicSoda";

        /// <summary>トレードスメルター：青ソーダ/無印スメルター</summary>
        public const string TradeSmelterBlueSoda = "TradeSmelterBlueSoda";

        /// <summary>トレードスメルター：燃料ソーダ/透明/無印スメルター</summary>
        public const string TradeSmelterFuelSoda = "TradeSmelterFuelSoda";

        /// <summary>トレードスメルター：遺物注文タグ6（長）</summary>
        public const string TradeSmelterRelicOrderTag6Long = "TradeSmelterRelicOrderTag6Long";

        /// <summary>トレードスメルター：遺物注文タグ6（短）</summary>
        public const string TradeSmelterRelicOrderTag6Short = "TradeSmelterRelicOrderTag6Short";

        /// <summary>トレードスメルター：インターバル</summary>
        public const string TradeSmelterIntervalSmelter = "TradeSmelterIntervalSmelter";

        // --- トレードサモナー用
        /// <summary>トレードサモナー：Co/透明薬品/無印サモナー</summary>
        public const string TradeSummonerCobaltTag = "TradeSummonerCobaltTag";

        /// <summary>トレードサモナー：Ru/透明薬品/無印サモナー</summary>
        public const string TradeSummonerRubyTag = "TradeSummonerRubyTag";

        /// <summary>トレードサモナー：Am/透明薬品/無印サモナー</summary>
        public const string TradeSummonerAmethystTag = "TradeSummonerAmethystTag";

        /// <summary>トレードサモナー：Jd/透明薬品/無印サモナー</summary>
        public const string TradeSummonerJadeTag = "TradeSummonerJadeTag";

        /// <summary>トレードサモナー：Co岩/辰砂/ 無印サモナー</summary>
        public const string TradeSummonerCobaltRock = "TradeSummonerCobaltRock";

        /// <summary>トレードサモナー：Ru岩/辰砂/ 無印サモナー</summary>
        public const string TradeSummonerRubyRock = "TradeSummonerRubyRock";

        /// <summary>トレードサモナー：Am岩/辰砂/ 無印サモナー</summary>
        public const string TradeSummonerAmethystRock = "TradeSummonerAmethystRock";

        /// <summary>トレードサモナー：Jd岩/辰砂/ 無印サモナー</summary>
        public const string TradeSummonerJadeRock = "TradeSummonerJadeRock";

        /// <summary>トレードサモナー：増加Co/透明薬品/無印サモナー</summary>
        public const string TradeSummonerCobaltIncrease = "TradeSummonerCobaltIncrease";

        /// <summary>トレードサモナー：増加Ru/透明薬品/無印サモナー</summary>
        public const string TradeSummonerRubyIncrease = "TradeSummonerRubyIncrease";

        /// <summary>トレードサモナー：増加Am/透明薬品/無印サモナー</summary>
        public const string TradeSummonerAmethystIncrease = "TradeSummonerAmethystIncrease";

        /// <summary>トレードサモナー：増加Jd/透明薬品/無印サモナー</summary>
        public const string TradeSummonerJadeIncrease = "TradeSummonerJadeIncrease";

        /// <summary>トレードサモナー：バフ由来Co/透明薬品/無印サモナー</summary>
        public const string TradeSummonerCobaltFromBuff = "TradeSummonerCobaltFromBuff";

        /// <summary>トレードサモナー：バフ由来Ru/透明薬品/無印サモナー</summary>
        public const string TradeSummonerRubyFromBuff = "TradeSummonerRubyFromBuff";

        /// <summary>トレードサモナー：バフ由来Am/透明薬品/無印サモナー</summary>
        public const string TradeSummonerAmethystFromBuff = "TradeSummonerAmethystFromBuff";

        /// <summary>トレードサモナー：バフ由来Jd/透明薬品/無印サモナー</summary>
        public const string TradeSummonerJadeFromBuff = "TradeSummonerJadeFromBuff";

        /// <summary>トレードサモナー：低コスト遺物C/透明薬品/無印サモナー</summary>
        public const string TradeSummonerCheapRelicCobalt = "TradeSummonerCheapRelicCobalt";

        /// <summary>トレードサモナー：低コスト遺物R/透明薬品/無印サモナー</summary>
        public const string TradeSummonerCheapRelicRuby = "TradeSummonerCheapRelicRuby";

        /// <summary>トレードサモナー：低コスト遺物A/透明薬品/無印サモナー</summary>
        public const string TradeSummonerCheapRelicAmethyst = "TradeSummonerCheapRelicAmethyst";

        /// <summary>トレードサモナー：低コスト遺物J/透明薬品/無印サモナー</summary>
        public const string TradeSummonerCheapRelicJade = "TradeSummonerCheapRelicJade";

        /// <summary>トレードサモナー：薬品タグ/無印サモナー</summary>
        public const string TradeSummonerNoneTagChemical = "TradeSummonerNoneTagChemical";

        /// <summary>トレードサモナー：燃料タグ/無印サモナー</summary>
        public const string TradeSummonerNoneTagFuel = "TradeSummonerNoneTagFuel";

        /// <summary>トレードサモナー：嗜好品タグ/無印サモナー</summary>
        public const string TradeSummonerNoneTagLuxury = "TradeSummonerNoneTagLuxury";

        /// <summary>トレードサモナー：建材タグ/無印サモナー</summary>
        public const string TradeSummonerNoneTagConstruction = "TradeSummonerNoneTagConstruction";

        /// <summary>トレードサモナー：Jd/無印サモナー</summary>
        public const string TradeSummonerNoneItemJade = "TradeSummonerNoneItemJade";

        /// <summary>トレードサモナー：Co/無印サモナー</summary>
        public const string TradeSummonerNoneItemCobalt = "TradeSummonerNoneItemCobalt";

        /// <summary>トレードサモナー：Ru/無印サモナー</summary>
        public const string TradeSummonerNoneItemRuby = "TradeSummonerNoneItemRuby";

        /// <summary>トレードサモナー：Am/無印サモナー</summary>
        public const string TradeSummonerNoneItemAmethyst = "TradeSummonerNoneItemAmethyst";

        /// <summary>トレードサモナー：アダマンタイト/無印サモナー</summary>
        public const string TradeSummonerAdamantite = "TradeSummonerAdamantite";

        /// <summary>トレードサモナー：ミスリル/無印サモナー</summary>
        public const string TradeSummonerMythril = "TradeSummonerMythril";

        /// <summary>トレードサモナー：宝石粉/インターバル魔力/無印サモナー</summary>
        public const string TradeSummonerGemPowderIntervalMagic = "TradeSummonerGemPowderIntervalMagic";

        /// <summary>トレードサモナー：水銀/インターバル魔力/無印サモナー</summary>
        public const string TradeSummoneMercuryIntervalMagic = "TradeSummoneMercuryIntervalMagic";
        
        /// <summary>トレードサモナー：売却Fam2 / 空箱 / 無印サモナー</summary>
        public const string TradeSummoneSaleFam2 = "TradeSummoneSaleFam2";

        /// <summary>トレードサモナー：売却Fam4 / 空箱 / 無印サモナー</summary>
        public const string TradeSummoneSaleFam4 = "TradeSummoneSaleFam4";

        /// <summary>トレードサモナー：売却Fam6 / 空箱 / 無印サモナー</summary>
        public const string TradeSummoneSaleFam6 = "TradeSummoneSaleFam6";

        /// <summary>トレードサモナー：売却Fam7 / 空箱 / 無印サモナー</summary>
        public const string TradeSummoneSaleFam7 = "TradeSummoneSaleFam7";

        /// <summary>トレードサモナー：売却Fam8 / 空箱 / 無印サモナー</summary>
        public const string TradeSummoneSaleFam8 = "TradeSummoneSaleFam8";
        
        /// <summary>トレードサモナー：作成Fam2 / Fam作成セット / 無印サモナー</summary>
        public const string TradeSummoneCreateFam2 = "TradeSummoneCreateFam2";

        /// <summary>トレードサモナー：作成Fam4 / Fam作成セット / 無印サモナー</summary>
        public const string TradeSummoneCreateFam4 = "TradeSummoneCreateFam4";

        /// <summary>トレードサモナー：作成Fam6 / Fam作成セット / 無印サモナー</summary>
        public const string TradeSummoneCreateFam6 = "TradeSummoneCreateFam6";

        /// <summary>トレードサモナー：作成Fam8 / Fam作成セット / 無印サモナー</summary>
        public const string TradeSummoneCreateFam8 = "TradeSummoneCreateFam8";

        // --- Relic サモナー
        /// <summary>遺物サモナー：C=>R / 低コスト遺物R / 無印サモナー</summary>
        public const string TradeSummonerRelicCobalt_Ruby = "TradeSummonerRelicCobalt_Ruby";

        /// <summary>遺物サモナー：C=>A / 低コスト遺物A / 無印サモナー</summary>
        public const string TradeSummonerRelicCobalt_Amethyst = "TradeSummonerRelicCobalt_Amethyst";

        /// <summary>遺物サモナー：C=>J / 低コスト遺物J / 無印サモナー</summary>
        public const string TradeSummonerRelicCobalt_Jade = "TradeSummonerRelicCobalt_Jade";

        /// <summary>遺物サモナー：A=>C / 低コスト遺物C / 無印サモナー</summary>
        public const string TradeSummonerRelicAmethyst_Cobalt = "TradeSummonerRelicAmethyst_Cobalt";

        /// <summary>遺物サモナー：A=>R / 低コスト遺物R / 無印サモナー</summary>
        public const string TradeSummonerRelicAmethyst_Ruby = "TradeSummonerRelicAmethyst_Ruby";

        /// <summary>遺物サモナー：A=>J / 低コスト遺物J / 無印サモナー</summary>
        public const string TradeSummonerRelicAmethyst_Jade = "TradeSummonerRelicAmethyst_Jade";

        /// <summary>遺物サモナー：R=>C / 低コスト遺物C / 無印サモナー</summary>
        public const string TradeSummonerRelicRuby_Cobalt = "TradeSummonerRelicRuby_Cobalt";

        /// <summary>遺物サモナー：R=>A / 低コスト遺物A / 無印サモナー</summary>
        public const string TradeSummonerRelicRuby_Amethyst = "TradeSummonerRelicRuby_Amethyst";

        /// <summary>遺物サモナー：R=>J / 低コスト遺物J / 無印サモナー</summary>
        public const string TradeSummonerRelicRuby_Jade = "TradeSummonerRelicRuby_Jade";

        /// <summary>遺物サモナー：J=>C / 低コスト遺物C / 無印サモナー</summary>
        public const string TradeSummonerRelicJade_Cobalt = "TradeSummonerRelicJade_Cobalt";

        /// <summary>遺物サモナー：J=>A / 低コスト遺物A / 無印サモナー</summary>
        public const string TradeSummonerRelicJade_Amethyst = "TradeSummonerRelicJade_Amethyst";

        /// <summary>遺物サモナー：J=>R / 低コスト遺物R / 無印サモナー</summary>
        public const string TradeSummonerRelicJade_Ruby = "TradeSummonerRelicJade_Ruby";
    
        // --- トレードクラフター用
        /// <summary>トレードクラフター：鉄の板/コイン/ 無印クラフター</summary>
        public const string TradeCrafterIronCoin = "TradeCrafterIronCoin";

        /// <summary>トレードクラフター：燃料/コイン/ 無印クラフター</summary>
        public const string TradeCrafterFuelCoin = "TradeCrafterFuelCoin";

        /// <summary>トレードクラフター：木/コイン/ 無印クラフター</summary>
        public const string TradeCrafterWoodCoin = "TradeCrafterWoodCoin";

        /// <summary>トレードクラフター：金鉱石/コイン/ 無印クラフター</summary>
        public const string TradeCrafterGoldOreCoin = "TradeCrafterGoldOreCoin";

        /// <summary>トレードクラフター：Am/コイン/ 無印クラフター</summary>
        public const string TradeCrafterAmethystCoin = "TradeCrafterAmethystCoin";

        /// <summary>トレードクラフター：火薬/燃料/無印クラフター</summary>
        public const string TradeCrafterGunpowderFuel = "TradeCrafterGunpowderFuel";

        /// <summary>トレードクラフター：ニトロ/燃料/無印クラフター</summary>
        public const string TradeCrafterNitroFuel = "TradeCrafterNitroFuel";

        /// <summary>トレードクラフター：紅玉/燃料/無印クラフター</summary>
        public const string TradeCrafterRubyFuel = "TradeCrafterRubyFuel";

        /// <summary>トレードクラフター：木/燃料/無印クラフター</summary>
        public const string TradeCrafterWoodFuel = "TradeCrafterWoodFuel";

        /// <summary>トレードクラフター：コイン/燃料/金の板/無印クラフター</summary>
        public const string TradeCrafterCoinFuelGold = "TradeCrafterCoinFuelGold";

        /// <summary>トレードクラフター：コイン/木/金の板/無印クラフター</summary>
        public const string TradeCrafterCoinWoodGold = "TradeCrafterCoinWoodGold";

        /// <summary>トレードクラフター：鉄鉱石/金の板/無印クラフター</summary>
        public const string TradeCrafterIronOreGold = "TradeCrafterIronOreGold";

        /// <summary>トレードクラフター：辰砂/金の板/無印クラフター</summary>
        public const string TradeCrafterCinnabarGold = "TradeCrafterCinnabarGold";

        /// <summary>トレードクラフター：Am/木/金の板/無印クラフター</summary>
        public const string TradeCrafterAmethystWoodGold = "TradeCrafterAmethystWoodGold";

        /// <summary>トレードクラフター：Am/燃料/金の板/無印クラフター</summary>
        public const string TradeCrafterAmethystFuelGold = "TradeCrafterAmethystFuelGold";

        /// <summary>トレードクラフター：オリーブ/燃料/火薬/無印クラフター</summary>
        public const string TradeCrafterOliveFuelGunpowder = "TradeCrafterOliveFuelGunpowder";

        /// <summary>トレードクラフター：蜂蝋/燃料/火薬/無印クラフター</summary>
        public const string TradeCrafterWaxFuelGunpowder = "TradeCrafterWaxFuelGunpowder";

        /// <summary>トレードクラフター：硫黄/燃料/火薬/無印クラフター</summary>
        public const string TradeCrafterSulfurFuelGunpowder = "TradeCrafterSulfurFuelGunpowder";

        /// <summary>トレードクラフター：紅玉/燃料/火薬/無印クラフター</summary>
        public const string TradeCrafterRubyFuelGunpowder = "TradeCrafterRubyFuelGunpowder";

        /// <summary>トレードクラフター：オリーブ/木/火薬/無印クラフター</summary>
        public const string TradeCrafterOliveWoodGunpowder = "TradeCrafterOliveWoodGunpowder";

        /// <summary>トレードクラフター：蜂蝋/木/火薬/無印クラフター</summary>
        public const string TradeCrafterWaxWoodGunpowder = "TradeCrafterWaxWoodGunpowder";

        /// <summary>トレードクラフター：硫黄/木/火薬/無印クラフター</summary>
        public const string TradeCrafterSulfurWoodGunpowder = "TradeCrafterSulfurWoodGunpowder";

        /// <summary>トレードクラフター：紅玉/木/火薬/無印クラフター</summary>
        public const string TradeCrafterRubyWoodGunpowder = "TradeCrafterRubyWoodGunpowder";

        /// <summary>トレードクラフター：Jd/木/鉄の板/無印クラフター</summary>
        public const string TradeCrafterJadeWoodIron = "TradeCrafterJadeWoodIron";

        /// <summary>トレードクラフター：Jd/燃料/鉄の板/無印クラフター</summary>
        public const string TradeCrafterJadeFuelIron = "TradeCrafterJadeFuelIron";

        /// <summary>トレードクラフター：Co/木/水銀/無印クラフター</summary>
        public const string TradeCrafterCobaltWoodMercury = "TradeCrafterCobaltWoodMercury";

        /// <summary>トレードクラフター：Co/燃料/水銀/無印クラフター</summary>
        public const string TradeCrafterCobaltFuelMercury = "TradeCrafterCobaltFuelMercury";

        /// <summary>トレードクラフター：硫黄岩/ニトロ/無印クラフター</summary>
        public const string TradeCrafterSulfurNitro = "TradeCrafterSulfurNitro";

        /// <summary>トレードクラフター：紅玉鉱石/ニトロ/無印クラフター</summary>
        public const string TradeCrafterRubyNitro = "TradeCrafterRubyNitro";

        /// <summary>トレードクラフター：鉄鉱石/燃料/ツルハシ/無印クラフター</summary>
        public const string TradeCrafterIronOreFuelPickaxe = "TradeCrafterIronOreFuelPickaxe";

        /// <summary>トレードクラフター：Jd岩/ツルハシ/無印クラフター</summary>
        public const string TradeCrafterJadePickaxe = "TradeCrafterJadePickaxe";

        /// <summary>トレードクラフター：辰砂/燃料/ソーダ/無印クラフター</summary>
        public const string TradeCrafterCinnabarFuelSoda = "TradeCrafterCinnabarFuelSoda";

        /// <summary>トレードクラフター：Co岩/ソーダ/無印クラフター</summary>
        public const string TradeCrafterCobaltSoda = "TradeCrafterCobaltSoda";

        /// <summary>トレードクラフター：燃料/分配機2</summary>
        public const string TradeCrafterFuelSplitter2 = "TradeCrafterFuelSplitter2";

        /// <summary>トレードクラフター：建材/分配機2</summary>
        public const string TradeCrafterConstructionSplitter2 = "TradeCrafterConstructionSplitter2";

        /// <summary>トレードクラフター：魔力/分配機2</summary>
        public const string TradeCrafterMagicSplitter2 = "TradeCrafterMagicSplitter2";

        /// <summary>トレードクラフター：嗜好品/分配機2</summary>
        public const string TradeCrafterLuxurySplitter2 = "TradeCrafterLuxurySplitter2";

        /// <summary>トレードクラフター：複合/ツルハシ</summary>
        public const string TradeCrafterComplexPickaxe = "TradeCrafterComplexPickaxe";

        /// <summary>トレードクラフター：複合/ニトロ</summary>
        public const string TradeCrafterComplexNitro = "TradeCrafterComplexNitro";

        /// <summary>トレードクラフター：複合/ソーダ</summary>
        public const string TradeCrafterComplexSoda = "TradeCrafterComplexSoda";

        /// <summary>トレードクラフター：複合/コイン</summary>
        public const string TradeCrafterComplexCoin = "TradeCrafterComplexCoin";
        
        /// <summary>トレードクラフター：木→鉄の板</summary>
        public const string TradeCrafterWoodIron = "TradeCrafterWoodIron";

        /// <summary>トレードクラフター：岩塩→水銀</summary>
        public const string TradeCrafterSaltMercury = "TradeCrafterSaltMercury";
    }
}
