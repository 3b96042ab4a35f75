namespace Items.Tag
{
    /// <summary>
    /// Because the values are const, they are copied into calling code at compile time, and
    /// changing one needs those callers rebuilt.
    /// </summary>
    public class TagIDs
    {
        #region Tag

        /// <summary>
        /// The values equal their constant names. Other code uses them as keys, for example in
        /// RecordableTags' lists and sprite map and in TagDescReplaceDefinition's replacement
        /// table, so changing a value changes which entries match.
        /// </summary>
        public const string None = "None";
        /// <summary>
        /// Cash is in RecordableTags.PRODUCT and ALL but not COMMON, and several description
        /// replacements insert this ID string directly as text.
        /// </summary>
        public const string Cash = "Cash";
        /// <summary>
        /// Construction through Fuel form RecordableTags.COMMON, in this order.
        /// </summary>
        public const string Construction = "Construction";
        public const string Grocery = "Grocery";
        public const string Luxury = "Luxury";
        public const string Fertilizer = "Fertilizer";
        public const string Chemical = "Chemical";
        public const string Magic = "Magic";
        public const string Fuel = "Fuel";
        /// <summary>
        /// All and Stamp appear only in RecordableTags.ALL.
        /// </summary>
        public const string All = "All";
        public const string Stamp = "Stamp";

        #endregion

        #region Stamp

        /// <summary>
        /// Worker, Transporter, Smelter, Crafter and Summoner are separate IDs from the Interval
        /// constants of the same trade, which carry their own values.
        /// </summary>
        public const string Worker = "Worker";
        public const string Caretaker = "Caretaker";
        public const string Transporter = "Transporter";
        public const string Farmer = "Farmer";
        public const string Smelter = "Smelter";
        public const string Summoner = "Summoner";
        public const string Crafter = "Crafter";
        public const string TransporterExit = "TransporterExit";


        public const string Conveyor = "Conveyor";
        public const string Conveyor2 = "Conveyor2";
        public const string Splitter = "Splitter";
        public const string Splitter2 = "Splitter2";

        #endregion

        #region Buff

        /// <summary>
        /// These six ByTime and ByAll buff IDs, like ConvertOnRAllFuel, have no description
        /// replacement, so TryGet returns false for them.
        /// </summary>
        public const string AllCritByTime = "AllCritByTime"; //全会心獲得バフ
        public const string WorkerAttackByAll = "WorkerAttackByAll"; //生産者攻撃バフ
        public const string ConveyorSpeedByTime = "ConveyorSpeedByTime"; //コンベア速度バフ
        public const string WorkerSpeedByTime = "WorkerSpeedByTime"; //生産者速度バフ
        public const string OrderTag6ByAll = "OrderTag6ByAll"; //全注文獲得バフ
        public const string SmelterSpeedByTime = "SmelterSpeedByTime"; //製鉄者速度バフ

        public const string ConvertOnRAllFuel = "ConvertOnRAllFuel"; //全燃料バフ

        /// <summary>
        /// Both purchase buffs have description replacements, and OnPurchaseTag6 is answered by
        /// TryGet's own branch before the map is consulted.
        /// </summary>
        public const string OnPurchaseTag1 = "OnPurchaseTag1"; //乱獲時バフ
        public const string OnPurchaseTag6 = "OnPurchaseTag6"; //開発パトロン支援時バフ
        #endregion

        #region Relic

        public const string RelicOrderTag1 = "RelicOrderTag1"; //借主の契約遺物
        public const string RelicRepaymentTag4 = "RelicRepaymentTag4"; //貸主の契約遺物
        public const string RelicLye = "RelicLye"; //灰汁
        public const string RelicOrderTag6 = "RelicOrderTag6"; //出荷単位調整遺物
        /// <summary>
        /// Charcoal fills three ratio tokens with fixed literal strings.
        /// </summary>
        public const string Charcoal = "Charcoal"; // 炭
        public const string RelicTag2X10 = "RelicTag2X10"; // 化学遺物
        public const string RelicTag6X10 = "RelicTag6X10"; // 贅沢遺物
        public const string RelicAllSmelter = "RelicAllSmelter"; // 電炉遺物
        public const string CrimeContract = "CrimeContract"; //違法契約(現金を失うことで、違法に得られたコインの獲得量増加)
        public const string CrimeCoin = "CrimeCoin"; //違法コイン(資源を失うことで、コイン獲得量増加)
        public const string Roller = "Roller"; //ローラー遺物(コンベアを再伝達して、ローラー遺物として扱う)
        public const string ConveyorSupplies = "ConveyorSupplies"; //コンベア遺物(需要の前段階で、遺物に変更する)
        public const string FreeLand = "FreeLand"; //無料注文(獲得するもの一覧で指定されたものが獲得できなくなるが、指定外の獲得量上昇)
        public const string FreeLandSupplies = "FreeLandSupplies"; //捧げ手(需要の前段階で、遺物に変更する)
        public const string CrimeLand = "CrimeLand"; //犯罪土地(土地を獲得するとき、選択肢がわざと大きくブレることで馬鹿な土地を掘り当て、犯罪性が高くなり、下手に店を開けない)
        public const string CashByLandTime = "CashByLandTime"; //秘密の土地(土地を獲得すると、自動生産)
        public const string AddAllResource = "AddAllResource"; //全土産(土地獲得・減少したとき、ランダムな土産がもらえる)

        public const string AllFamSpeed = "AllFamSpeed"; // ファミリー全体の速度を数％増加させる
        public const string FamIncome = "FamIncome"; // 管理人の収入を数％増加させる
        public const string FamExpense = "FamExpense"; // 管理人の農場から得られる収入の数％を奪う(タグチェイン考慮)
        /// <summary>
        /// TryGet answers WorkerIncome in its own branch with "1" and "2".
        /// </summary>
        public const string WorkerIncome = "WorkerIncome"; // 生産者が生産物を出す確率数％増加
        /// <summary>
        /// Answered per call in TryGet from the description value mode and, outside Generic mode,
        /// from the current patron's sprite.
        /// </summary>
        public const string OnDeliveryPatronResources = "OnDeliveryPatronResources"; // 開発パトロン支援開始時に支援対象に支援する遺物
        public const string SummonerSpeed = "SummonerSpeed"; // 転送呪術師の速度を数％増加させる

        /// <summary>
        /// RelicCobalt and RelicRuby share the same "&lt;buff_percent&gt;" replacement.
        /// RelicAmethyst has none, and RelicJade uses "&lt;percent&gt;".
        /// </summary>
        public const string RelicCobalt = "RelicCobalt"; // 返済完了遺物
        public const string RelicRuby = "RelicRuby"; // 注文達成遺物
        public const string RelicAmethyst = "RelicAmethyst"; // 出荷完了遺物
        public const string RelicJade = "RelicJade"; // 熟練度上昇遺物

        /// <summary>
        /// Also answered by TryGet's own branch before the map.
        /// </summary>
        public const string BuffGemMagic = "BuffGemMagic"; // 転鋳結晶バフ (転送呪術師生産物消費宝石生産遺物)
        public const string ReduceSkillCost = "ReduceSkillCost"; // 熟練の鍵 (全体効果発動遺物)
        public const string CancelGetFam = "CancelGetFam"; // 破魔の灯火　(バフ獲得なし、獲得確率・コスト上昇)　
        public const string FasterOrder = "FasterOrder"; // 踊る即席　(注文完了→速さが上がって次の注文が発生しやすくなる,次の注文完了したら消える)
        /// <summary>
        /// Each of the nine Interval IDs gets its "&lt;interval_sec&gt;" and "&lt;get_count&gt;"
        /// values from CreateIntervalReplace.
        /// </summary>
        public const string IntervalFuel = "IntervalFuel"; //燃料遺物
        public const string IntervalChemical = "IntervalChemical"; //化学遺物
        public const string IntervalMagic = "IntervalMagic"; //魔力遺物
        public const string IntervalGrocery = "IntervalGrocery"; //生活雑貨遺物
        public const string IntervalWorker = "IntervalWorker"; //生産者
        public const string IntervalTransporter = "IntervalTransporter"; //転送呪術師
        public const string IntervalSmelter = "IntervalSmelter"; //精錬師
        public const string IntervalCrafter = "IntervalCrafter"; //加工師
        public const string IntervalSummoner = "IntervalSummoner"; //転送魔術師

        public const string Smuggling = "Smuggling"; // 密輸　(建築需要の前段階を紫色にする,資源獲得でコイン獲得,(紫の需要の次の前段階を達成すると、建築需要ランダム採用形態に変更,1度のみ))
        public const string Missing = "Missing"; // 紛失　(管理人が受け取る収入を減らす,10秒のタイマー、動かしてたら解除される)
        public const string RelicCritCash = "RelicCritCash"; // 儲け話　(全体獲得数増加、派閥の良い遺物で魂獲得、派閥の悪い遺物を出したら消える)

        public const string Monitoring = "Monitoring"; //屋敷の監視
        public const string HDAStamp = "HDAStamp"; //HDAでのみ発動する契約の印
        public const string Conveyor2Supplies = "Conveyor2Supplies"; // コンベア2遺物(需要の前段階で、遺物に変更する)

        #endregion

        #region Debuff
        /// <summary>
        /// The debuff IDs have no description replacement entries.
        /// </summary>
        public const string CurrencyGehenna = "CurrencyGehenna";
        public const string CurrencyLucifer = "CurrencyLucifer";
        public const string CurrencyBeelzebub = "CurrencyBeelzebub";
        public const string CurrencyMammon = "CurrencyMammon";
        public const string CurrencyAsmodeus = "CurrencyAsmodeus";
        public const string CurrencyLeviathan = "CurrencyLeviathan";
        public const string CurrencyBelphegor = "CurrencyBelphegor";
        public const string CurrencySatan = "CurrencySatan";

        public const string RepaymentLoseCash = "RepaymentLoseCash";
        public const string LoseTransportSpeed = "LoseTransportSpeed";
        #endregion

    }
}
