/*
 * Runs one pact pool: builds a deck from configuration, fills a fixed-size hand of chosen pacts
 * plus an optional always pact, and executes pacts when the pool's execute type allows. Common
 * pools pay through a cost payer. Other types spend an execution budget, and the IfTrueN kinds
 * also need an external enable flag. After a chosen pact commits, the pool records patron usage
 * and grants and clears ignored bonuses. It then refills or empties the slot, returns reusable
 * pacts to the deck or removes the rest by ID, and publishes an event. Hand writes through
 * SetChosenPact or a successful roll reset offer activation, so the next activation calls
 * OnOffered again.
 */
using Cysharp.Threading.Tasks;
using Pact.PactIgnoredBonus;
using Pact.PactPoolHelpers;
using Pact.Pacts;
using System;
using System.Collections.Generic;
using System.Threading;
using Utility;
using Map.GridManagerHelpers;
using R3;
using UnityEngine;
using Items.ValueCountSettings;
using Items.Quests;
using GameState;
using System.Linq;
using Items.Delivery;
using BaseSystem;

namespace Pact
{
    /// <summary>
    /// 主控和執行契約牌池的核心類別，負責管理牌組、抽牌與牌池流程。
    /// </summary>
    public class PactPool
    {
        // ==== 初始化與設定 ====
        private PactPoolConfig Config { get; }
        /// <summary>
        /// 持有的契約牌組
        /// </summary>
        private readonly List<PactBase> _pactDeck = new();
        /// <summary>
        /// Filled under both pact ID and name key; a later pact with the same key replaces the
        /// earlier entry, and entries remain after a pact leaves the deck.
        /// </summary>
        private readonly Dictionary<string, PactBase> _pactsByKey = new();
        /// <summary>
        /// Every pact ever registered, including always pacts; read only when sprites are unloaded
        /// on destroy.
        /// </summary>
        private readonly HashSet<PactBase> _allPacts = new();

        public PactPatronUsageTracker PatronUsageTracker { get; } = new();

        /// <summary>
        /// 當前牌池的固定牌是否能使用
        /// </summary>
        public bool CanChooseAlwaysPact { get; private set; } = true;
        /// <summary>
        /// 跳過選牌契約（預設）
        /// </summary>
        public SkipChoosePact SkipChoosePact { get; } = new();
        // ==== 契約揭示狀態 ====
        /// <summary>
        /// 是否為主牌池
        /// </summary>
        public bool IsMainPool => Config.IsMainPool;
        ///<summary>
        /// 目前手牌中角色可以選擇的牌 (依目前已判定可顯示的角色牌數回傳)
        /// </summary>
        private readonly PactBase[] _chosenPact;
        /// <summary>
        /// Tracks which displayed pacts already had OnOffered called; each slot is reset whenever
        /// its pact changes.
        /// </summary>
        private readonly PactOfferActivationState _offerActivationState;
        /// <summary>
        /// 目前角色固定能使用的牌
        /// </summary>
        public PactBase AlwaysPact { get; private set; }
        public const string DefaultAlwaysPactID = "SkipChoosePact";
        /// <summary>
        /// 每個手牌可選的契約數量
        /// </summary>
        public int ChoiceCount => Config.ChoiceCount;
        public const int CountAlwaysPact = 1;
        // ==== 核心元件 ====
        private readonly PactCostPayer _pactCostPayer;
        /// <summary>
        /// Remaining uses for non-Common pools; Common pools start at zero and pay through
        /// _pactCostPayer instead.
        /// </summary>
        private readonly PactExecutionBudget _executionBudget;
        /// <summary>
        /// Enable flag for the IfTrueN kinds, set by SetExecutable; Common, TakeN and TakeAll start
        /// with it true, so it never blocks them.
        /// </summary>
        private bool _isExternallyExecutable;
        private int GetPactHandSize()
        {
            // Counts the visible hand: one for the always pact when choosable, plus each non-null
            // slot; e.g. always pact allowed and two of three slots filled gives 3.
            int alwaysCount = 0;
            if (CanChooseAlwaysPact)
                alwaysCount += 1;
            foreach (PactBase pact in _chosenPact)
                if (pact is not null)
                    alwaysCount += 1;
            return alwaysCount;
        }
        /// <summary>
        /// 取得至少可見的契約手牌數量，實際可見數仍以目前角色顯示數量為上限。
        /// </summary>
        public int GetPactHandDisplayingCount()
        {
            int countDisplaying = Config.ChoiceCount;
            if (CanChooseAlwaysPact)
                countDisplaying += 1;
            // The configured maximum is capped by the filled count: ChoiceCount 3 with the always
            // pact gives 4, but with one empty slot the hand size is 3, so 3 is returned.
            return Math.Min(countDisplaying, GetPactHandSize());
        }
        private readonly PactRoller _pactRoller;
        private readonly RollCountManager _rollCountManager;
        private PactIgnoredBonusManager _ignoredBonusManager;
        private readonly FixedHandCreator _fixedHandCreator;
        /// <summary>
        /// 取得目前牌池設定 ID，用於事件與存檔辨識。
        /// </summary>
        public string PoolID => Config.PoolID;

        /// <summary>
        /// 取得指定手牌位置的契約。
        /// </summary>
        /// <param name="i">手牌位置。</param>
        /// <returns>指定位置契約；不存在時回傳 null。</returns>
        public PactBase GetChosenPact(int i)
        {
            // An index at or past the hand length returns null instead of throwing.
            if (_chosenPact is not null && _chosenPact.Length > i)
                return _chosenPact[i];
            return null;
        }
        /// <summary>
        /// Attempts to resolve a pact by its stable pact ID or CSV key.
        /// </summary>
        public bool TryGetPact(string pactKey, out PactBase pact)
        {
            pact = null;
            // Blank keys fail without a lookup; either the pact ID or the name key registered by
            // RegisterPactForLookup resolves.
            return !string.IsNullOrWhiteSpace(pactKey) && _pactsByKey.TryGetValue(pactKey, out pact);
        }
        // ==== 執行事件 ====
        private readonly Subject<PactPoolExecuteEvent> _onPactExecuted = new();
        /// <summary>
        /// 契約牌執行後的通知事件。
        /// </summary>
        public Observable<PactPoolExecuteEvent> OnPactExecuted => _onPactExecuted;
        /// <summary>
        /// Fires only for IfTrueNOnExecuteEvent pools, from ExecutePact and ExecutePactAsync right
        /// after the effect starts and before the hand changes. OnPactExecuted fires for every
        /// committed chosen or always pact after slot handling.
        /// </summary>
        private readonly Subject<PactPoolExecuteEvent> _onExecuted = new();
        /// <summary>
        /// 特定牌池執行後的回報事件，提供外部訂閱。
        /// </summary>
        public Observable<PactPoolExecuteEvent> OnExecuted => _onExecuted;
        /// <summary>
        /// 取得牌池繳納資源消費的代價。
        /// </summary>
        public TagCount GetCost()
        {
            if (Config.ExecuteType is not PactPoolExecuteType.Common)
            {
                // Budget pools show one Stamp while uses remain and zero once spent; the real
                // remaining count comes from TryGetCostDisplayCountOverride.
                return new TagCount("Stamp", _executionBudget.HasRemaining ? 1 : 0);
            }
            return _pactCostPayer.GetPactCost();
        }
        public bool TryGetCostDisplayCountOverride(out int count)
        {
            // The count is filled for every pool, but the return value tells callers to use it
            // only for budget-based pools.
            count = _executionBudget.RemainingCount;
            return Config.ExecuteType is not PactPoolExecuteType.Common;
        }
        /// <summary>
        /// 檢查是否有足夠資源支付該牌池的執行花費。
        /// </summary>
        public bool IsEnoughCost()
        {
            // Common pools check payable cost, TakeN and TakeAll need only budget, and IfTrueN
            // kinds also need the external flag; any other type can never execute.
            return Config.ExecuteType switch
            {
                PactPoolExecuteType.Common => _pactCostPayer.IsEnoughCost(),
                PactPoolExecuteType.TakeN => _executionBudget.HasRemaining,
                PactPoolExecuteType.TakeAll => _executionBudget.HasRemaining,
                PactPoolExecuteType.IfTrueN => _isExternallyExecutable && _executionBudget.HasRemaining,
                PactPoolExecuteType.IfTrueNOnExecuteEvent => _isExternallyExecutable && _executionBudget.HasRemaining,
                _ => false
            };
        }
        /// <summary>
        /// 外部系統將牌池設為可執行（IfTrueN 類牌池的開關）。
        /// </summary>
        public void SetExecutable(bool isExecutable) => _isExternallyExecutable = isExecutable;
        public int[] GetCurrentRate()
        {
            return _pactRoller.GetCurrentRates();
        }

        public void SetRollRateCommonOnly()
        {
            _pactRoller.SetRollRateCommonOnly();
        }

        public bool DebugToggleRollRarityOverride(Rarity rarity)
        {
            // Returns false and leaves rates untouched when debug commands are disabled.
            if (!BuildDefinition.IsDebugCommandEnabled()) return false;
            return _pactRoller.DebugToggleRollRarityOverride(rarity);
        }
        public RollCountManager GetRollCountManager()
        {
            return _rollCountManager;
        }
        /// <summary>
        /// 是否正在固定手牌狀態（初始化設定中，不可重抽）
        /// </summary>
        public bool IsHandFixing { get; private set; } = false;
        /// <summary>
        /// 啟用未選契約額外獎勵，確保在初始固定手牌前已建立獎勵狀態。
        /// </summary>
        public void EnableIgnoredBonus()
        {
            // Created at most once; the callbacks read ChoiceCount and the hand each time, so the
            // manager sees the current slots.
            _ignoredBonusManager ??= new PactIgnoredBonusManager(
                () => ChoiceCount,
                GetChosenPact);
        }
        public IReadOnlyList<PactIgnoredBonusReward> GetIgnoredBonuses(int index)
        {
            // Empty when ignored bonuses were never enabled.
            return _ignoredBonusManager?.GetRewards(index) ?? Array.Empty<PactIgnoredBonusReward>();
        }
        public PactPool(PactPoolConfig config, Items.Quests.QuestManager questManager, Func<PactPool> mainPactPoolProvider = null, Map.GridManagerHelpers.GridStreamingLoader gridStreamingLoader = null)
        {
            Config = config;
            // Only main pools show the always pact from the start.
            CanChooseAlwaysPact = config.IsMainPool;
            _executionBudget = new PactExecutionBudget(GetInitialExecuteCount(config));

            // The IfTrueN kinds start disabled until SetExecutable(true).
            _isExternallyExecutable = config.ExecuteType is PactPoolExecuteType.Common or PactPoolExecuteType.TakeN or PactPoolExecuteType.TakeAll;
            var tagRecorder = GameStateManager.Instance.GetTagsRecorder();
            _pactCostPayer = new PactCostPayer(config.Cost, GameStateManager.Instance.GetTagsRecorder());
            _pactRoller = new PactRoller(null);
            _pactRoller.EnableRoll(config.EnableRoll);
            _rollCountManager = new RollCountManager(tagRecorder);
            // The hand array and the activation state share ChoiceCount so their indexes line up.
            _chosenPact = new PactBase[ChoiceCount];
            _offerActivationState = new PactOfferActivationState(ChoiceCount);

            var pactCreator = new PactInstanceCreator(this, mainPactPoolProvider, gridStreamingLoader);
            // Each created pact enters both the deck and the lookup table, and stays findable
            // after it is drawn.
            foreach (PactBase pact in pactCreator.CreateInstance(config, questManager))
            {
                _pactDeck.Add(pact);
                RegisterPactForLookup(pact);
            }
            // The extractor reads _pactDeck through a delegate, so it sees later deck changes.
            var extractor = new PactExtractor(() => _pactDeck);

            // Fixed hands are written through SetChosenPact, so each placed slot resets its
            // activation state.
            _fixedHandCreator = new FixedHandCreator(
                () => ChoiceCount,
                SetChosenPact,
                extractor
            );

            // Main pools install SkipChoosePact as the always pact; its sprite loads in the
            // background and its roll action rerolls every slot.
            if (CanChooseAlwaysPact)
            {
                SkipChoosePact.LoadSpriteAsync(GameStateManager.Instance.GetCancellationTokenOnDestroy()).Forget();
                SkipChoosePact.SetRollAction(RollAllPacts);
                SetAlwaysPact(SkipChoosePact);
            }
        }

        private static int GetInitialExecuteCount(PactPoolConfig config)
        {
            if (config.ExecuteType == PactPoolExecuteType.Common) return 0;
            if (config.ExecuteType == PactPoolExecuteType.TakeAll)
            {
                // TakeAll needs one use per distinct non-blank pact ID, e.g. IDs A, A, B and a
                // blank give 2; a null list gives 0.
                return config.PactIDs?
                    .Where(pactID => !string.IsNullOrWhiteSpace(pactID))
                    .Distinct()
                    .Count() ?? 0;
            }
            // Other budget types use ExecuteArg, with zero or negative treated as 1.
            return config.ExecuteArg <= 0 ? 1 : config.ExecuteArg;
        }

        private void SetAlwaysPact(PactBase pact)
        {
            if (pact == null)
            {
                return;
            }

            // Resetting activation after the swap makes the new pact receive OnOffered on its next
            // activation.
            AlwaysPact = pact;
            _offerActivationState.InvalidateAlwaysPact();
            RegisterPactForLookup(pact);
        }

        private void RegisterPactForLookup(PactBase pact)
        {
            if (pact == null)
            {
                return;
            }

            _allPacts.Add(pact);

            // ID and name key share one dictionary, so a name key equal to another pact's ID
            // overwrites that entry.
            string pactID = pact.GetPactID();
            if (!string.IsNullOrWhiteSpace(pactID))
            {
                _pactsByKey[pactID] = pact;
            }

            string nameKey = pact.GetNameKey();
            if (!string.IsNullOrWhiteSpace(nameKey))
            {
                _pactsByKey[nameKey] = pact;
            }

        }
        /// <summary>
        /// 以指定契約覆寫牌池的固定契約來源與展示名稱，不改變 PactID 或當前固定契約載入/啟動狀態。
        /// </summary>
        public void OverrideAlwaysPact(PactBase pact)
        {
            if (pact == null)
            {
                return;
            }

            // Does not check CanChooseAlwaysPact, so the pact can be replaced while it is hidden.
            AlwaysPact = pact;
            _offerActivationState.InvalidateAlwaysPact();
            RegisterPactForLookup(pact);
        }
        public async UniTask OverrideAlwaysPactAsync(PactBase pact, CancellationToken token)
        {
            if (pact == null)
            {
                return;
            }
            // The swap happens only after the sprite load completes, so if the load throws,
            // AlwaysPact stays unchanged.
            await pact.LoadSpriteAsync(token);
            OverrideAlwaysPact(pact);
        }
        /// <summary>
        /// 取得目前固定契約的主名稱；尚未設定時回傳空字串。
        /// </summary>
        public string GetAlwaysPactName()
        {
            return AlwaysPact?.GetName() ?? string.Empty;
        }
        /// <summary>
        /// 初始化牌池：抽牌直到能湊滿手牌。
        /// </summary>
        /// <param name="nameInitialPacts">有限制的開始的牌池(null為自動抽牌)</param>
        public async UniTask InitializeAsync(CancellationToken token, List<string> nameInitialPacts = null)
        {
            token.ThrowIfCancellationRequested();

            // 載入所有牌的圖片
            List<UniTask> loadSprite = new();
            // Sprites for every deck pact load in parallel and must all finish before any hand is
            // built.
            foreach (PactBase pact in _pactDeck)
                loadSprite.Add(pact.LoadSpriteAsync(token));
            await UniTask.WhenAll(loadSprite);
            // 設置固定牌
            if (Config.UsePactIDOrder && Config.PactIDs != null)
            {
                // Ordered pools place PactIDs into slots by position and ignore nameInitialPacts.
                CreateOrderedHands(Config.PactIDs);
                ValidateOrderedHands();
            }
            else
            {
                // 滾動到滿為止
                if (nameInitialPacts == null)
                    RollAllPacts();

                if (nameInitialPacts != null)
                    CreateFixedHands(nameInitialPacts);
            }

            // Sprites of every registered pact are unloaded when the game state object is
            // destroyed; each InitializeAsync call adds another subscription.
            GameStateManager.Instance.OnDestroyed.Subscribe(_ => UnLoadAllSprites()).AddTo(GameStateManager.Instance);
        }

        private void CreateOrderedHands(IReadOnlyList<string> pactIDs)
        {
            // Stops at the shorter of ChoiceCount and the ID list; any slot left null is reported
            // by ValidateOrderedHands.
            for (int i = 0; i < ChoiceCount && i < pactIDs.Count; i++)
            {
                PactBase pact = new PactExtractor(() => _pactDeck).ExtractPactByName(pactIDs[i], true);
                SetChosenPact(i, pact);
            }
        }

        private void SetChosenPact(int index, PactBase pact)
        {
            // Every direct slot write goes through here so the activation state forgets the
            // previous pact.
            _chosenPact[index] = pact;
            _offerActivationState.InvalidateChosenPact(index);
        }

        /// <summary>
        /// Starts piles only after external setup has added all special static piles.
        /// </summary>
        public void ActivateCurrentOffer()
        {
            // Slots already activated with the same pact are skipped by the activation state, so
            // calling this again is harmless.
            for (int i = 0; i < _chosenPact.Length; i++)
            {
                ActivateChosenPact(i);
            }

            if (CanChooseAlwaysPact)
            {
                _offerActivationState.ActivateAlwaysPact(AlwaysPact);
            }
        }

        /// <summary>
        /// Starts the pile of the pact that is actually drawable in the current display slot.
        /// </summary>
        public void ActivateChosenPact(int index)
        {
            if (index < 0 || index >= _chosenPact.Length)
            {
                return;
            }

            _offerActivationState.ActivateChosenPact(index, _chosenPact[index]);
        }

        /// <summary>
        /// Starts the pile of any currently displayed offer, including the fixed always pact.
        /// </summary>
        public void ActivatePactForDisplay(PactBase pact)
        {
            if (pact == null)
            {
                return;
            }

            // The always pact is matched first by reference; a pact not currently in the hand
            // activates nothing.
            if (ReferenceEquals(AlwaysPact, pact))
            {
                ActivateAlwaysPact();
                return;
            }

            for (int i = 0; i < _chosenPact.Length; i++)
            {
                if (ReferenceEquals(_chosenPact[i], pact))
                {
                    ActivateChosenPact(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Starts the pile of the fixed always pact only when the pool is displaying it.
        /// </summary>
        public void ActivateAlwaysPact()
        {
            // While the always pact is hidden, e.g. during fixed-hand setup, it is not activated.
            if (!CanChooseAlwaysPact)
            {
                return;
            }

            _offerActivationState.ActivateAlwaysPact(AlwaysPact);
        }

        private void ValidateOrderedHands()
        {
            int displayedCount = 0;
            for (int i = 0; i < _chosenPact.Length; i++)
            {
                if (_chosenPact[i] != null)
                {
                    displayedCount += 1;
                }
            }

            // Example: ChoiceCount 3 and two PactIDs expect 2 filled slots; fewer means an ID did
            // not resolve.
            if (Config.PactIDs != null && displayedCount < Math.Min(ChoiceCount, Config.PactIDs.Count))
            {
                Debug.LogError($"PactPool '{Config.PoolID}' could not resolve all ordered PactIDs.");
            }

            // Without refill each execution empties a slot for good, so a budget larger than the
            // displayed slots cannot all be spent from the hand; e.g. budget 3 with 2 slots logs
            // an error.
            if (!Config.IsRefillAfterPick
                && Config.ExecuteType != PactPoolExecuteType.Common
                && _executionBudget.RemainingCount > displayedCount)
            {
                Debug.LogError($"PactPool '{Config.PoolID}' can become impossible to complete. " +
                               $"Required={_executionBudget.RemainingCount}, Displayed={displayedCount}, IsRefillAfterPick=false.");
            }
        }

        private void UnLoadAllSprites()
        {
            foreach (PactBase pact in _allPacts)
            {
                pact?.UnloadSprite();
            }
        }

        /// <summary>
        /// 執行已選契約。
        /// </summary>
        /// <param name="index">手牌位置。</param>
        /// <returns>回傳執行與補牌結果。</returns>
        public PactExecutionResult TryExecutePact(int index)
        {
            // IsReady checks LockTime against _lastExecutionTime, which the sync, async and
            // always-pact paths share, so they share one cooldown; the trade path skips it.
            if (!IntervalUtil.IsReady(ref _lastExecutionTime, LockTime))
            {
                return new PactExecutionResult(false, false);
            }
            PactBase pact = GetChosenPact(index);

            // ExecutePact starts the effect without awaiting it, so success only means cost or
            // budget was spent.
            if (pact is null
                || !ExecutePact(pact))
            {
                return new PactExecutionResult(false, false);
            }

            return CompletePactExecution(index, pact);
        }

        /// <summary>
        /// 執行已選契約。
        /// </summary>
        /// <param name="index">手牌位置。</param>
        /// <returns>回傳執行與補牌結果。</returns>
        public async UniTask<PactExecutionResult> TryExecutePactAsync(int index)
        {
            if (!IntervalUtil.IsReady(ref _lastExecutionTime, LockTime))
            {
                return new PactExecutionResult(false, false);
            }

            PactBase pact = GetChosenPact(index);
            if (pact is null)
            {
                return new PactExecutionResult(false, false);
            }

            // Anything short of commit skips slot handling and leaves the hand unchanged.
            PactEffectExecutionOutcome outcome = await ExecutePactAsync(pact);
            if (!outcome.HasCommitted)
            {
                return new PactExecutionResult(outcome.Status, false, false, error: outcome.Error);
            }

            return CompletePactExecution(index, pact, outcome.Status, outcome.Error);
        }

        internal async UniTask<PactExecutionResult> TryExecuteTradePactAsync(
            int index,
            Func<bool> tryCommitTrade,
            CancellationToken token)
        {
            // Trades are limited to TakeN pools with uses left, and no cooldown is checked on this
            // path.
            if (Config.ExecuteType != PactPoolExecuteType.TakeN
                || !IsEnoughCost())
            {
                return new PactExecutionResult(false, false);
            }

            // The slot's pact is captured before awaiting; the commit check rejects the trade if
            // the slot changed during preparation.
            PactBase pact = GetChosenPact(index);
            PactEffectExecutionOutcome outcome = await _executionBudget.TryExecutePreparedAsync(
                pact,
                () => ReferenceEquals(GetChosenPact(index), pact) && tryCommitTrade(),
                token);
            if (!outcome.HasCommitted)
            {
                return new PactExecutionResult(outcome.Status, false, false, error: outcome.Error);
            }

            return CompletePactExecution(index, pact, outcome.Status, outcome.Error);
        }

        private PactExecutionResult CompletePactExecution(
            int index,
            PactBase pact,
            PactExecutionStatus status = PactExecutionStatus.Committed,
            Exception error = null)
        {
            // Order matters: bonuses are granted for the used slot before it is redrawn, and
            // OnPactExecuted is published last so listeners see the updated hand.
            RecordExecutedPactForCurrencyBonus(pact);

            // With ignored bonuses disabled this is an empty array.
            var bonusResults = _ignoredBonusManager?.GrantAndClear(index)?.ToArray() ?? Array.Empty<PactIgnoredBonusGrantResult>();

            bool hasRolledAll = false;
            if (Config.IsRefillAfterPick)
            {
                // The slot is redrawn as a system roll and cleared when no replacement was drawn;
                // the roll result becomes HasRolled in the returned result.
                hasRolledAll = RollPact(index, true, true);
                if (!hasRolledAll)
                {
                    SetChosenPact(index, null);
                }
            }
            else
            {
                SetChosenPact(index, null);
            }

            // 重複的契約會放回清單內，重置契約的資訊
            if (pact.IsReusable())
            {
                // Reusable pacts return to the deck and can be drawn again; the rest are removed
                // by ID, which also redraws any other slot showing that ID.
                _pactDeck.Add(pact);
            }
            else
            {
                RemovePactByID(pact.GetPactID());
            }

            _ignoredBonusManager?.RollBonusesAfterPactExecuted(index);
            PublishPactExecuted(pact);

            return new PactExecutionResult(
                status,
                hasRolledAll,
                false,
                bonusResults,
                error);
        }

        /// <summary>
        /// 執行常駐契約並回傳是否為一般 PactPool 的 SkipChoosePact。
        /// </summary>
        public async UniTask<PactExecutionResult> TryExecuteAlwaysPactAsync()
        {
            if (!IntervalUtil.IsReady(ref _lastExecutionTime, LockTime))
            {
                return new PactExecutionResult(false, false);
            }

            // Hidden always pacts cannot be executed.
            if (!CanChooseAlwaysPact)
            {
                return new PactExecutionResult(false, false);
            }

            PactBase pact = AlwaysPact;
            if (pact is null)
            {
                return new PactExecutionResult(false, false);
            }

            PactEffectExecutionOutcome outcome = await ExecutePactAsync(pact);
            if (!outcome.HasCommitted)
            {
                return new PactExecutionResult(outcome.Status, false, false, error: outcome.Error);
            }

            // The always pact skips slot handling and ignored bonuses; HasRolledAll only reports
            // whether it is a SkipChoosePact.
            RecordExecutedPactForCurrencyBonus(pact);
            PublishPactExecuted(pact);
            return new PactExecutionResult(
                outcome.Status,
                false,
                pact is SkipChoosePact,
                error: outcome.Error);
        }

        private bool ExecutePact(PactBase pact)
        {
            if (pact is null)
            {
                return false;
            }

            if (!IsEnoughCost())
            {
                return false;
            }

            if (Config.ExecuteType is PactPoolExecuteType.Common)
            {
                // Common pools pay and execute through the cost payer, and the execute event is
                // published only when that succeeds.
                bool execcuted = _pactCostPayer.ExecutePact(pact);
                if (execcuted)
                {
                    PublishExecuteEventIfNeeded(pact);
                }
                return execcuted;
            }

            if (!_executionBudget.TryConsume()) return false;
            // The budget use is taken first and the effect runs without being awaited, so this
            // returns true before the effect finishes.
            pact.ExecuteEffect().Forget();
            pact.AddUsedCount(1);
            PublishExecuteEventIfNeeded(pact);
            return true;
        }

        private async UniTask<PactEffectExecutionOutcome> ExecutePactAsync(PactBase pact)
        {
            if (pact is null)
            {
                return PactEffectExecutionOutcome.NotExecuted();
            }

            if (!IsEnoughCost())
            {
                return PactEffectExecutionOutcome.NotExecuted();
            }

            if (Config.ExecuteType is PactPoolExecuteType.Common)
            {
                // The token comes from the game state object, so its destruction cancels a pending
                // cost execution.
                PactEffectExecutionOutcome outcome = await _pactCostPayer.ExecutePactAsync(pact, GetExecutionCancellationToken());
                if (outcome.HasCommitted)
                {
                    PublishExecuteEventIfNeeded(pact);
                }
                return outcome;
            }

            // TryExecuteAsync refunds the use if the effect throws, then rethrows, so the
            // exception leaves this method and its callers.
            if (!await _executionBudget.TryExecuteAsync(pact))
            {
                return PactEffectExecutionOutcome.NotExecuted();
            }

            // Here AddUsedCount runs after the effect completes, while the trade path adds it
            // before the effect runs.
            pact.AddUsedCount(1);
            PublishExecuteEventIfNeeded(pact);
            return PactEffectExecutionOutcome.Committed();
        }

        private static CancellationToken GetExecutionCancellationToken()
        {
            var state = GameStateManager.Instance;
            // GameStateManager's Unity bool conversion treats a destroyed instance as false, which
            // gives CancellationToken.None.
            return state
                ? state.GetCancellationTokenOnDestroy()
                : CancellationToken.None;
        }

        private void PublishExecuteEventIfNeeded(PactBase pact)
        {
            if (Config.ExecuteType != PactPoolExecuteType.IfTrueNOnExecuteEvent)
                return;

            _onExecuted.OnNext(new PactPoolExecuteEvent(Config.PoolID, pact.GetPactID(), pact));
        }
        private void PublishPactExecuted(PactBase pact)
        {
            _onPactExecuted.OnNext(new PactPoolExecuteEvent(Config.PoolID, pact.GetPactID(), pact));
        }

        private void RecordExecutedPactForCurrencyBonus(PactBase pact)
        {
            // SkipChoosePact is never counted toward patron usage.
            if (pact is SkipChoosePact)
            {
                return;
            }

            PatronUsageTracker.Record(pact);
        }
        /// <summary>
        /// 依 ID 移除牌池中所有指定契約，並重抽目前手牌中該契約留下的空位。
        /// </summary>
        /// <param name="pactID">事件契約 ID，空值與空白字串會被忽略。</param>
        public void RemovePactByID(string pactID)
        {
            // Only null or empty IDs are ignored; a whitespace ID still runs the removal.
            if (string.IsNullOrEmpty(pactID)) return;

            // Removes every deck copy with that ID, not just one.
            _pactDeck.RemoveAll(pact => pact?.GetPactID() == pactID);

            // 若目前手上的契約就是被刪掉的這個，則重抽
            for (int i = 0; i < _chosenPact.Length; i++)
            {
                // Slots showing the removed ID are redrawn from the reduced deck, or cleared when
                // nothing can be drawn.
                if (_chosenPact[i]?.GetPactID() != pactID)
                {
                    continue;
                }

                if (!RollPact(i, true, true))
                {
                    SetChosenPact(i, null);
                }
            }
        }

        /// <summary>
        /// Rolls or restocks the given slot from the remaining deck.
        /// </summary>
        /// <param name="index">
        /// Drawn hand slot to roll.
        /// </param>
        /// <param name="wasUsed">
        /// <c>true</c> when the previous pact was consumed; otherwise <c>false</c>.
        /// </param>
        /// <returns>
        /// <c>true</c> when a replacement pact was available; otherwise <c>false</c>.
        /// </returns>
        private bool RollPact(int index, bool wasUsed, bool isSystemRoll = false)
        {
            // 牌庫沒牌，無法重抽
            if (_pactDeck.Count <= 0)
            {
                // With an empty deck the roller is not called and the slot keeps its pact.
                return false;
            }
            // The hand array goes to the roller; on success the slot's activation is reset and the
            // bonus manager is told about the new pact.
            bool hasRolled = _pactRoller.RollPact(index, wasUsed, _pactDeck, _chosenPact, isSystemRoll);
            if (hasRolled)
            {
                _offerActivationState.InvalidateChosenPact(index);
                _ignoredBonusManager?.OnPactRolled(index);
            }
            return hasRolled;
        }
        /// <summary>
        /// 玩家手動在此手牌上重抽。
        /// </summary>
        public void RollPactByPlayer(int index)
        {
            // A manual reroll clears every ignored bonus and then redraws only this slot as a
            // non-system roll; no roll count is spent here.
            _ignoredBonusManager?.ClearAll();
            RollPact(index, false);
        }
        /// <summary>
        /// 嘗試扣除契約次數並讓契約重抽
        /// </summary>
        public bool TryRoll()
        {
            if (!_pactRoller.CanRoll())
            {
                return false;
            }
            if (_rollCountManager == null)
            {
                return false;
            }
            // A roll count is spent only when the roller currently allows rolling.
            return _rollCountManager.TryRoll();
        }
        /// <summary>
        /// 由玩家要求重抽時使用：先扣契約次數，再重抽牌池。
        /// 禁止固定手牌流程呼叫。
        /// </summary>
        public bool TryRollAllPactsByPlayer()
        {
            if (!TryRoll())
            {
                return false;
            }

            RollAllPacts();
            return true;
        }
        /// <summary>
        /// 檢查呼叫此牌契約是否能重抽(契約牌能不能重抽、契約次數是否足夠)
        /// </summary>
        public bool CanRoll()
        {
            if (!_pactRoller.CanRoll())
            {
                return false;
            }
            if (_rollCountManager == null)
            {
                return false;
            }
            return _rollCountManager.CanRoll();
        }
        /// <summary>
        /// 重抽所有契約牌
        /// </summary>
        private void RollAllPacts()
        {
            // Bonuses are cleared once and every slot is then rolled as a system roll; slots keep
            // their pact when the deck is empty.
            _ignoredBonusManager?.ClearAll();
            for (int i = 0; i < ChoiceCount; i++)
            {
                RollPact(i, false, true);
            }
        }

        /* ====== 固定手牌 ====== */

        /// <summary>
        /// 結束初始化固定手牌狀態
        /// </summary>
        public void EndFixHand()
        {
            // Makes the always pact choosable even on pools that are not main, restores rolling
            // from config, then rolls every slot.
            IsHandFixing = false;
            CanChooseAlwaysPact = true;
            _pactRoller.EnableRoll(Config.EnableRoll);
            // 更新剩下手牌至滿的狀態
            RollAllPacts();
        }
        /// <summary>
        /// 固定手牌初始化
        /// </summary>
        private void CreateFixedHands(List<string> pactNames)
        {
            // Hides the always pact and disables rolling while the fixed pacts are placed.
            IsHandFixing = true;
            CanChooseAlwaysPact = false;

            // 玩家一開始拿到的手牌沒有牌，將在這塞對應的牌
            if (_chosenPact[0] != null)
                throw new InvalidOperationException("Can't create fixed pacts after first roll");

            _pactRoller.EnableRoll(false);

            _fixedHandCreator.CreateFixedHands(pactNames);
        }

        // ==== 狀態 ====
        private const float LockTime = 0.2f;
        /// <summary>
        /// Shared by every path that checks the cooldown; negative infinity stands for no prior
        /// execution.
        /// </summary>
        private float _lastExecutionTime = float.NegativeInfinity;
    }
}
