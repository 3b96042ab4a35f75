/*
 * Displays one pact card in a selectable window, either bound live to a pact and its pool or
 * filled from a detached snapshot. SetPact drops any previous binding, stores the pact, pool and
 * index, and fills the name, image, price, reusable marker and rarity text.
 * RefreshRuntimePresentation rebuilds the bonus reward cells and the description, and
 * BindRecipeChanges reruns it when the pact's description is invalidated. ApplySnapshot instead
 * clears the binding, shows stored values and disables the button, while CreateSnapshot captures
 * the current state so it can be shown later without the pact. While bound and active, Update
 * keeps the price tag view in step with the game state's tag recorder, and
 * RecordDisplayedDiscovery reports the shown pact, presentation, cost and bonuses to the
 * encyclopedia service.
 */
using UnityEngine;
using UnityEngine.UI;
using UI.Information.Hover;
using UI.Interaction;
using Items;
using Items.Tag;
using Items.ValueCountSettings;
using System.Text;
using Pact;
using UI.ScrollViewSystem;
using System.Collections.Generic;
using Input;
using Pact.PactIgnoredBonus;
using Utility.SaveData;
using R3;
using System;
using TMPro;

/// <summary>
/// 契約Cellのコンポーネント
/// </summary>
namespace UI.SelectableWindow.Cell
{
    public class PactCellComponents : ShopCellComponents, IUIInputGeneratedOwner
    {
        /// <summary>
        /// 生成済み Cell を初期化するための owner 参照ホルダー（シーン内インスタンス専用）。
        /// 所属したクライアントの <c>UIInputView</c> 参照を保持する。
        /// </summary>
        [SerializeField] private UIInputView _generationView;
        /// <summary>
        /// Set only through InitializeGenerationOwner; while it is null, GenerationOwner falls back
        /// to the serialized view's owner.
        /// </summary>
        private UIInputOwner _generatedOwner;

        [SerializeField] private TextMeshProUGUI _buffNameText;
        [SerializeField] private TagChangeView _tagChangeView;
        [SerializeField] private Image _stampImage;
        [SerializeField] private TextMeshProUGUI _flavourTMP;
        [SerializeField] private PactTextComponents _pactText;
        [SerializeField] private TextMeshProUGUI _rarityTMP;
        [SerializeField] private Image _bgImage;
        [SerializeField] private HoldIndicatorUI _holdIndicatorUI;
        [SerializeField] private Transform _bonusRewardsLayout;
        [SerializeField] private ItemViewCellComponents _bonusRewardCellTemplate;
        /// <summary>
        /// 複数回使用可能なパクトに表示するオブジェクト
        /// </summary>
        [SerializeField] private GameObject _reusable;
        /// <summary>
        /// ヒント画面で再使用可能なパクトに表示するオブジェクト
        /// </summary>
        [SerializeField] private GameObject _hintReusable;
        private Color _defaultStampColor;
        /// <summary>
        /// Set only by SetPact; null means the cell is empty or showing a snapshot, which OnEnable,
        /// Update and RefreshRuntimePresentation test for.
        /// </summary>
        private PactBase _pact;
        private PactPool _pactPool;
        /// <summary>
        /// -1 means no pool slot; bonus lookups and discovery of bonuses run only for an index of 0
        /// or more.
        /// </summary>
        private int _pactIndex = -1;
        private ItemViewCellComponents[] _bonusRewardCells;
        /// <summary>
        /// Fetched lazily in Update from the game state manager and kept from then on.
        /// </summary>
        private Items.Delivery.ResourceTagsRecorder _resourceTagsRecorder;
        private PactPoolHelpers.PactCostPayer _pactCostPayer;
        /// <summary>
        /// Holds at most one subscription, because BindRecipeChanges disposes the old one before
        /// subscribing again.
        /// </summary>
        private IDisposable _recipeChangedSubscription;
        /// <summary>
        /// The presentation last applied to the texts, possibly null; RecordDisplayedDiscovery
        /// reports this value.
        /// </summary>
        private PactDescriptionPresentation _displayPresentation;
        /// <summary>
        /// This cell's own deep copy of a snapshot's presentation, reapplied on enable when no pact
        /// is bound and used by CreateSnapshot.
        /// </summary>
        private PactDescriptionPresentation _snapshotPresentation;
        /// <summary>
        /// Set once discovery has been recorded, so later refreshes record again and changed
        /// descriptions are reported too; cleared on disable and on every rebind.
        /// </summary>
        private bool _isDiscoveryVisible;

        private UIInputOwner GenerationOwner
            => _generatedOwner ?? _generationView.GenerationOwner;

        /// <summary>
        /// Rejects null with ArgumentNullException; Validate runs before the assignment, so the
        /// stored owner is only replaced after validation returns.
        /// </summary>
        public void InitializeGenerationOwner(UIInputOwner owner)
        {
            if (owner == null)
            {
                throw new System.ArgumentNullException(nameof(owner));
            }

            owner.Validate();
            _generatedOwner = owner;
        }

        public HoldIndicatorUI HoldIndicatorUI => _holdIndicatorUI;      
        public Image GetStampImage()
        {
            return _stampImage;
        }

        /// <summary>
        /// A bound pact gets a fresh presentation and its subscription back, since OnDisable
        /// dropped it; otherwise a stored snapshot presentation is reapplied.
        /// </summary>
        private void OnEnable()
        {
            if (_pact != null)
            {
                RefreshRuntimePresentation();
                BindRecipeChanges();
                return;
            }

            if (_snapshotPresentation != null)
            {
                ApplyDescriptionPresentation(_snapshotPresentation);
            }
        }

        private void OnDisable()
        {
            // After this, refreshes no longer record discovery until RecordDisplayedDiscovery is
            // called again.
            _isDiscoveryVisible = false;
            UnbindRecipeChanges();
        }

        private void OnDestroy()
        {
            UnbindRecipeChanges();
        }

        public void SetBuffNameText(string buffName)
        {
            _buffNameText.text = buffName;
        }
        public TagChangeView GetTagChangeView()
        {
            return _tagChangeView;
        }

        /// <summary>
        /// The presentation comes from the live pact if bound, otherwise from the snapshot copy or
        /// the texts on screen; missing UI references fall back to empty text, a white background
        /// or null.
        /// </summary>
        public PactCellSnapshot CreateSnapshot()
        {
            var presentation = CreateCurrentDescriptionPresentation();
            return new PactCellSnapshot(
                _buffNameText ? _buffNameText.text : string.Empty,
                GetImage() ? GetImage().sprite : null,
                presentation.DescriptionText,
                GetPriceTagSprite(),
                GetPriceText(),
                _tagChangeView ? _tagChangeView.CreateSnapshot() : null,
                presentation.FlavourText,
                _rarityTMP ? _rarityTMP.text : string.Empty,
                _bgImage ? _bgImage.color : Color.white,
                _reusable && _reusable.activeSelf,
                CreateBonusSnapshots(),
                _pact?.GetPactID(),
                presentation);
        }

        public void ApplySnapshot(PactCellSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            // Drops the live binding so Update, refreshes and discovery stop acting on the
            // previous pact; the snapshot presentation is set again below from a fresh copy.
            _isDiscoveryVisible = false;
            UnbindRecipeChanges();
            _pact = null;
            _pactPool = null;
            _pactIndex = -1;
            _snapshotPresentation = null;
            if (_reusable)
            {
                _reusable.SetActive(snapshot.IsReusable);
            }
            if (_hintReusable)
            {
                _hintReusable.SetActive(false);
            }

            gameObject.SetActive(true);
            SetBuffNameText(snapshot.BuffNameText);
            SetImageSprite(snapshot.Sprite);
            // Keeps its own DeepCopy rather than the snapshot's instance, so the snapshot can be
            // applied again unchanged.
            _snapshotPresentation = snapshot.DescriptionPresentation.DeepCopy();
            ApplyDescriptionPresentation(_snapshotPresentation);
            SetPriceTagSprite(snapshot.PriceTagSprite);
            SetPriceText(snapshot.PriceText);
            _tagChangeView?.ApplySnapshot(snapshot.TagChangeViewSnapshot);
            if (_rarityTMP)
            {
                _rarityTMP.text = snapshot.RarityText;
            }
            if (_bgImage)
            {
                _bgImage.color = snapshot.BackgroundColor;
            }
            ApplyBonusSnapshots(snapshot.BonusRewards);

            // Snapshot cells are display only: the stamp and hold indicator are hidden, the
            // selected effect is turned off, button listeners are removed and the button is
            // disabled.
            if (_stampImage)
            {
                _stampImage.gameObject.SetActive(false);
            }
            if (_holdIndicatorUI)
            {
                _holdIndicatorUI.ResetUICondition();
                _holdIndicatorUI.gameObject.SetActive(false);
            }

            HandleSelectedEffect(false);

            var button = GetButton();
            if (button)
            {
                button.onClick.RemoveAllListeners();
                button.interactable = false;
            }
        }

        /// <summary>
        /// Bonus reward cells are also created lazily by later refreshes if this has not run.
        /// </summary>
        public void Initialize()
        {
            InitializeStampColor();
            InitializeBonusRewardCells();
        }

        private void InitializeStampColor()
        {
            if (!_stampImage)
            {
                return;
            }
            // The RED_COLOR constant with alpha 0, so the stamp starts fully transparent.
            Color stampColor = Utility.ZALRALIAApp.ZALRALIAColors.RED_COLOR;
            stampColor.a = 0;
            _stampImage.color = stampColor;
        }
        public void SetPact(PactBase pact, PactPool pactPool, int pactIndex = -1)
        {
            // Clears the old binding and subscription before storing the new values, so nothing
            // from the previous pact survives, even when pact is null.
            _isDiscoveryVisible = false;
            UnbindRecipeChanges();
            _pact = null;
            _pactPool = null;
            _pactIndex = -1;
            _snapshotPresentation = null;
            gameObject.SetActive(pact != null);
            ResetExecutionView();

            _pact = pact;
            _pactPool = pactPool;
            _pactIndex = pactIndex;

            // With a null pact the cell is hidden and refreshed with no pact, which clears the
            // description texts.
            if (pact == null)
            {
                RefreshRuntimePresentation();
                return;
            }
            // Called before the presentation is built below.
            pactPool.ActivatePactForDisplay(pact);

            _holdIndicatorUI?.SetActionText(Utility.Localization.LocalizedTextGetter.GetMessageData("HoldToPact"));

            // メイン情報登録
            SetBuffNameText(pact.GetName());
            Sprite sprite = pact.GetSprite();
            SetImageSprite(sprite);
            RefreshRuntimePresentation();
            // Binds only if the cell is active and enabled at this point; otherwise OnEnable binds
            // when it becomes enabled.
            BindRecipeChanges();
            // 契約金を設定
            var (priceTag, price) = pactPool.GetCost();
            Sprite priceSprite = TagParamGetter.GetSprite(priceTag);
            SetPriceTagSprite(priceSprite);
            SetPriceText(Utility.StringFormatter.NumberFormatter.Format(price));
            _tagChangeView.SetPriceTagSprite(priceSprite);

            _reusable.SetActive(pact.IsReusable());
            _hintReusable.SetActive(false);

            // レア度を設定
            var rarity = pact.GetRarity();
            SetBgColor(rarity);
            // Skip leaves the rarity line empty; otherwise, with a PactWith text of "Pact with
            // <patronName>" and a patron name "A", the line reads "Pact with A : " followed by the
            // localized rarity.
            if (rarity == BaseSystem.Rarity.Skip)
            {
                _rarityTMP.text = "";
            }
            else
            {
                string rarityString = Utility.Localization.LocalizedTextGetter.GetMessageData(rarity.ToString());
                string pactWith = Utility.Localization.LocalizedTextGetter.GetMessageData("PactWith");
                string patronName = Utility.Localization.LocalizedTextGetter.GetPatronName(pact.GetPatron());
                string pactWithPatron = pactWith.Replace("<patronName>", patronName);
                _rarityTMP.text = new StringBuilder().Append(pactWithPatron).Append(" : ").Append(rarityString).ToString();
            }
        }

        /// <summary>
        /// Compares by reference, so an equal but different pact or pool instance counts as not
        /// bound; the index must also match, including the default of -1.
        /// </summary>
        internal bool IsBoundTo(PactBase pact, PactPool pactPool, int pactIndex = -1)
        {
            return ReferenceEquals(_pact, pact) &&
                   ReferenceEquals(_pactPool, pactPool) &&
                   _pactIndex == pactIndex;
        }

        /// <summary>
        /// Bonus cells are updated even without a pact; discovery is recorded again only if the
        /// cell was already marked visible.
        /// </summary>
        internal void RefreshRuntimePresentation()
        {
            UpdateBonusRewards();

            if (_pact == null)
            {
                ApplyDescriptionPresentation(null);
                return;
            }

            ApplyDescriptionPresentation(
                Pact.PactDisplayService.CreateDescriptionPresentation(_pact));
            if (_isDiscoveryVisible)
            {
                RecordDisplayedDiscovery();
            }
        }

        internal void RecordDisplayedDiscovery()
        {
            // Records only for an active, enabled cell bound to a live pact and pool; snapshot
            // cells never record.
            if (!isActiveAndEnabled ||
                _pact == null ||
                _pactPool == null)
            {
                return;
            }

            _isDiscoveryVisible = true;
            // Every report below goes into one batch that is disposed when the method returns.
            using var discoveryBatch = EncyclopediaDiscoveryService.BeginBatch();
            EncyclopediaDiscoveryService.Pact(_pact.GetPactID());
            EncyclopediaDiscoveryService.Presentation(_displayPresentation);
            EncyclopediaDiscoveryService.Value(_pactPool.GetCost());

            // Bonus rewards are reported only for a pool slot; with index -1 only the pact,
            // presentation and cost are reported.
            if (_pactIndex >= 0)
            {
                foreach (PactIgnoredBonusReward reward in
                         _pactPool.GetIgnoredBonuses(_pactIndex))
                {
                    EncyclopediaDiscoveryService.Value(reward.ValueCount);
                }
            }
        }

        /// <summary>
        /// Priority order: the live pact, then a copy of the snapshot presentation, then the text
        /// component's current presentation, then a plain-text presentation built from the visible
        /// description and flavour texts.
        /// </summary>
        private Pact.PactDescriptionPresentation CreateCurrentDescriptionPresentation()
        {
            if (_pact != null)
            {
                return Pact.PactDisplayService.CreateDescriptionPresentation(_pact);
            }

            var presentation = _snapshotPresentation?.DeepCopy();
            if (presentation == null)
            {
                presentation = _pactText?.CurrentPresentation ??
                    Pact.PactDescriptionPresentation.CreateText(
                        GetText() ? GetText().text : string.Empty,
                        _flavourTMP ? _flavourTMP.text : string.Empty);
            }
            return presentation;
        }

        private void ApplyDescriptionPresentation(
            Pact.PactDescriptionPresentation presentation)
        {
            // Stored before the null check, so a null presentation is recorded too.
            _displayPresentation = presentation;
            if (_pactText)
            {
                // The interaction context is set again on every apply, using this cell's button
                // and game object.
                _pactText.ConfigureInteraction(
                    PactDescriptionInteractionContext.ForLocalPactCell(
                        GetButton(),
                        gameObject));
            }
            if (presentation == null)
            {
                SetText(string.Empty);
                if (_flavourTMP)
                {
                    _flavourTMP.text = string.Empty;
                }
                _pactText?.Clear();
                return;
            }

            SetText(presentation.DescriptionText);
            if (_flavourTMP)
            {
                _flavourTMP.text = presentation.FlavourText;
            }
            _pactText?.Apply(presentation);
        }

        /// <summary>
        /// No subscription is made when unbound, inactive or when the pact exposes no invalidation
        /// stream.
        /// </summary>
        private void BindRecipeChanges()
        {
            UnbindRecipeChanges();
            if (_pact == null || !isActiveAndEnabled)
            {
                return;
            }

            Observable<Unit> invalidated = _pact.DescriptionPresentationInvalidated;
            if (invalidated == null)
            {
                return;
            }

            // ChunkFrame(1) groups the invalidations of a frame, so a burst of changes in one
            // frame causes one refresh instead of one per event.
            _recipeChangedSubscription = invalidated
                .ChunkFrame(1)
                .Subscribe(_ => RefreshRuntimePresentation());
        }

        private void UnbindRecipeChanges()
        {
            _recipeChangedSubscription?.Dispose();
            _recipeChangedSubscription = null;
        }

        /// <summary>
        /// 契約の追加報酬表示に使うセルを初期化する。<br/>
        /// 最初の報酬はテンプレート自体を使い、以降の報酬はテンプレートを複製して使う。
        /// </summary>
        private void InitializeBonusRewardCells()
        {
            // Does nothing without a layout; a missing template is searched for among the layout's
            // children, inactive ones included.
            if (!_bonusRewardsLayout)
            {
                return;
            }
            if (!_bonusRewardCellTemplate)
            {
                _bonusRewardCellTemplate =
                    _bonusRewardsLayout.GetComponentInChildren<ItemViewCellComponents>(true);
            }
            if (!_bonusRewardCellTemplate)
            {
                return;
            }
            // Once a non-empty cell array exists, later calls return here without creating more
            // cells.
            if (_bonusRewardCells != null && _bonusRewardCells.Length > 0)
            {
                return;
            }

            var bonuses = PactIgnoredBonusCatalog.GetBonuses();
            // One cell per catalog bonus in catalog order, so cell i pairs with bonuses[i] in
            // later updates; three bonuses use the template itself plus two created copies.
            _bonusRewardCells = new ItemViewCellComponents[bonuses.Length];
            for (int i = 0; i < bonuses.Length; i++)
            {
                ItemViewCellComponents cell =
                    i == 0
                        ? _bonusRewardCellTemplate
                        : UIInputFactory.Create(
                            GenerationOwner,
                            _bonusRewardCellTemplate,
                            _bonusRewardsLayout,
                            false);
                cell.gameObject.SetActive(false);
                _bonusRewardCells[i] = cell;

                // Bonuses with a fixed display key get their item set once here; later updates
                // change only their count.
                var fixedDisplayKey = bonuses[i].GetFixedDisplayKey();
                if (fixedDisplayKey != null)
                {
                    cell.SetItem(fixedDisplayKey);
                    cell.SetCount(0);
                }
            }
        }

        /// <summary>
        /// Hides the stamp and resets the hold indicator; SetPact calls this before each rebind.
        /// </summary>
        public void ResetExecutionView()
        {
            if (_stampImage)
            {
                _stampImage.gameObject.SetActive(false);
            }
            if (_holdIndicatorUI)
            {
                _holdIndicatorUI.ResetUICondition();
            }
        }



        /// <summary>
        /// 契約番号から個数無視の追加報酬を取得して表示に設定
        /// </summary>
        private void UpdateBonusRewards()
        {
            InitializeBonusRewardCells();
            if (_bonusRewardCells == null)
            {
                return;
            }

            // Rewards exist only for a pool with a non-negative index; otherwise every bonus cell
            // ends up hidden.
            IReadOnlyList<PactIgnoredBonusReward> rewards =
                _pactPool != null && _pactIndex >= 0
                    ? _pactPool.GetIgnoredBonuses(_pactIndex)
                    : null;
            var bonuses = PactIgnoredBonusCatalog.GetBonuses();
            for (int i = 0; i < _bonusRewardCells.Length; i++)
            {
                ItemViewCellComponents cell = _bonusRewardCells[i];
                // Matched by bonus type; a reward with count 0, or a type the slot does not have,
                // leaves that cell hidden.
                PactIgnoredBonusReward reward = FindReward(rewards, bonuses[i].Type);
                bool hasReward = reward?.ValueCount != null && reward.ValueCount.Count > 0;
                cell.gameObject.SetActive(hasReward);
                if (hasReward)
                {
                    if (bonuses[i].GetFixedDisplayKey() == null)
                    {
                        cell.SetItem(reward.ValueCount.Key);
                    }
                    cell.SetCount(reward.ValueCount.Count);
                }
            }
        }

        /// <summary>
        /// Keeps only rewards with a count above zero; an unbound cell or an empty slot gives an
        /// empty array, never null.
        /// </summary>
        private PactBonusCellSnapshot[] CreateBonusSnapshots()
        {
            IReadOnlyList<PactIgnoredBonusReward> rewards =
                _pactPool != null && _pactIndex >= 0
                    ? _pactPool.GetIgnoredBonuses(_pactIndex)
                    : null;
            if (rewards == null || rewards.Count <= 0)
            {
                return System.Array.Empty<PactBonusCellSnapshot>();
            }

            var snapshots = new List<PactBonusCellSnapshot>();
            foreach (PactIgnoredBonusReward reward in rewards)
            {
                if (reward.ValueCount != null && reward.ValueCount.Count > 0)
                {
                    snapshots.Add(new PactBonusCellSnapshot(
                        reward.Type,
                        reward.ValueCount.Key,
                        reward.ValueCount.Count));
                }
            }
            return snapshots.ToArray();
        }

        private void ApplyBonusSnapshots(PactBonusCellSnapshot[] snapshots)
        {
            InitializeBonusRewardCells();
            if (_bonusRewardCells == null)
            {
                return;
            }

            var bonuses = PactIgnoredBonusCatalog.GetBonuses();
            for (int i = 0; i < _bonusRewardCells.Length; i++)
            {
                ItemViewCellComponents cell = _bonusRewardCells[i];
                PactBonusCellSnapshot snapshot = FindSnapshot(snapshots, bonuses[i].Type);
                // Unlike UpdateBonusRewards, this path also requires a non-null key before showing
                // a cell.
                bool hasReward = snapshot != null && snapshot.Count > 0 && snapshot.Key != null;
                cell.gameObject.SetActive(hasReward);
                if (hasReward)
                {
                    if (bonuses[i].GetFixedDisplayKey() == null)
                    {
                        cell.SetItem(snapshot.Key);
                    }
                    cell.SetCount(snapshot.Count);
                }
            }
        }

        /// <summary>
        /// Linear search returning the first reward of the given type; a null list or no match
        /// gives null.
        /// </summary>
        private static PactIgnoredBonusReward FindReward(
            IReadOnlyList<PactIgnoredBonusReward> rewards,
            PactIgnoredBonusType type)
        {
            if (rewards == null)
            {
                return null;
            }
            foreach (PactIgnoredBonusReward reward in rewards)
            {
                if (reward.Type == type)
                {
                    return reward;
                }
            }
            return null;
        }

        /// <summary>
        /// Same first-match search over snapshots; a null array or no match gives null.
        /// </summary>
        private static PactBonusCellSnapshot FindSnapshot(
            PactBonusCellSnapshot[] snapshots,
            PactIgnoredBonusType type)
        {
            if (snapshots == null)
            {
                return null;
            }
            foreach (PactBonusCellSnapshot snapshot in snapshots)
            {
                if (snapshot.Type == type)
                {
                    return snapshot;
                }
            }
            return null;
        }

        void Update()
        {
            // Runs only for an active cell bound to a live pact and pool and having a tag change
            // view.
            if (_pact == null || _pactPool == null || !_tagChangeView || !gameObject.activeSelf)
            {
                return;
            }

            // The recorder is looked up once and cached; if the game state manager is not
            // available yet, the lookup is retried next frame.
            if (_resourceTagsRecorder == null)
            {
                var gameStateManager = GameState.GameStateManager.Instance;
                if (!gameStateManager)
                {
                    return;
                }
                _resourceTagsRecorder = gameStateManager.GetTagsRecorder();
            }
            if (_resourceTagsRecorder == null)
            {
                return;
            }

            var priceTagValueCount = _pactPool.GetCost();
            // A count override from the pool replaces the displayed price amount; otherwise the
            // view is updated from the recorder's tags.
            if (_pactPool.TryGetCostDisplayCountOverride(out int displayedPrice))
            {
                TagChangeView.UpdateCount(_tagChangeView, priceTagValueCount, displayedPrice);
            }
            else
            {
                TagChangeView.UpdateCount(_resourceTagsRecorder, _tagChangeView, priceTagValueCount);
            }
        }
        private void SetBgColor(BaseSystem.Rarity rarity)
        {
            // Uses the same rarity-to-colour mapping as snapshots, so live and snapshot cells
            // match.
            _bgImage.color = PactCellSnapshot.GetBackgroundColor(rarity);
        }
    }
}
