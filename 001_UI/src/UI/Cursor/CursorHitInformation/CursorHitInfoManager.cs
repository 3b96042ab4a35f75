/*
 * Drives the cursor hover popup. SetInfo takes the hovered map object and tests it against the
 * harvestable, fam, portal, quest portal, trade and telephone cases. It fills or hides the
 * matching info sections and hands per-second rate providers to three views, which Update ticks
 * every frame. HideInfo clears those sections and deactivates the popup. Each LateUpdate resets
 * the popup to its default anchored position, rebuilds layout only when a hash of the content's
 * active children and their sizes changes, and then shifts the popup so its visible bounds stay
 * inside a margin of the viewport.
 */
using Cysharp.Threading.Tasks;
using Items;
using Items.Craft;
using Items.IDemands;
using Items.IRewards;
using Items.ValueCountSettings;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Map.MapObjects.PureClass.UniqueObjects;
using System.Text;
using UI.Information;
using UI.Information.ItemPerSec;
using UI.Information.FamInfo;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Utility.Localization;
using Utility.StringFormatter;

namespace UI.Cursor.CursorHitInformation
{
    public class CursorHitInfoManager : MonoBehaviour
    {
        /// <summary>
        /// Message keys passed to LocalizedTextGetter.GetMessageData to build the trade status line
        /// and the telephone hint.
        /// </summary>
        const string HitGridNotOwnKey = "HitGridNotOwn";
        const string TradeNotFullfilledKey = "TradeNotFullfilled";
        const string CanReceiveRewardKey = "CanReceiveReward";
        const string RewardReceivedKey = "RewardReceived";
        const string HoldMainToUseKey = "HoldMainToUse";
        public ItemOwnTagViewCreator itemOwnTagViewCreator => _itemOwnTagViewCreator;
        /// <summary>
        /// Set unconditionally in Awake, so when several instances wake, the last one to do so
        /// becomes Instance.
        /// </summary>
        public static CursorHitInfoManager Instance { get; private set; }
        /// <summary>
        /// Kept between SetInfo calls and passed by ref to ActionTagTextBinding.SetText, so each
        /// text target reuses one binding; the description binding is cleared whenever no
        /// description is shown.
        /// </summary>
        ActionTagTextBinding _baseActionTextBinding = null;
        ActionTagTextBinding _descActionTextBinding = null;

        [SerializeField] ItemOwnTagViewCreator _itemOwnTagViewCreator = null;
        [SerializeField] BaseInfo _baseInfo = null;
        [SerializeField] LocalizedString _stringHarvestable = null;
        [SerializeField] LocalizedString _stringSetRecipe = null;
        [SerializeField] LocalizedString _stringCrafting = null;
        [SerializeField] LocalizedString _stringWorking = null;
        [SerializeField] HarvestableInfo _harvestableInfo = null;
        [SerializeField] FamInfo _famInfo = null;
        [SerializeField] QuestInfo _questInfo = null;
        [SerializeField] DescInfo _descInfo = null;
        [SerializeField] TagInfo _tagInfo = null;
        /// <summary>
        /// If any of the three views is left unassigned in the inspector, ResolvePerSecViews looks
        /// for it among the children by name.
        /// </summary>
        [SerializeField] InfoItemPerSecView _consumePerSecView = null;
        [SerializeField] InfoItemPerSecView _producePerSecView = null;
        [SerializeField] InfoItemPerSecView _transportPerSecView = null;
        [SerializeField] InfoTrade _tradeInfo = null;
        [SerializeField] InfoTelephone _telephoneInfo = null;
        [SerializeField] InfoRecipe _recipeInfo = null;
        [SerializeField] RectTransform _viewportRect = null;
        [SerializeField] RectTransform _cursorPivot = null;
        [SerializeField] RectTransform _popupPositionRoot = null;
        [SerializeField] RectTransform _popupContentRoot = null;
        /// <summary>
        /// Margin in viewport local units; CalculateViewportCorrection clamps it to between zero
        /// and half the viewport size.
        /// </summary>
        [SerializeField] Vector2 _viewportMargin = new(40.0f, 40.0f);
        /// <summary>
        /// One four-corner buffer shared by CalculateRectBounds and EncapsulateRect, so measuring
        /// allocates nothing; every call overwrites it, so its contents are only valid until the
        /// next measurement.
        /// </summary>
        readonly Vector3[] _rectCorners = new Vector3[4];
        /// <summary>
        /// Object whose rate providers are currently installed; SetPerSecInfo compares against it
        /// by reference to avoid rebuilding providers for the same object.
        /// </summary>
        MapObject _currentPerSecMapObject = null;
        /// <summary>
        /// Captured in Awake; LateUpdate restores it before measuring so that corrections from
        /// earlier frames do not pile up.
        /// </summary>
        Vector2 _defaultPopupAnchoredPosition = default;
        int _lastLayoutStateHash = 0;
        /// <summary>
        /// While false, the next LateUpdate rebuilds layout regardless of the hash; OnEnable resets
        /// it to false.
        /// </summary>
        bool _hasLayoutState = false;
        /// <summary>
        /// True only when all four RectTransform references are set; it gates both LateUpdate and
        /// OnDisable.
        /// </summary>
        bool _canConstrainPopup = false;

        void Awake()
        {
            Instance = this;
            ResolvePerSecViews();

            // Unity object truthiness treats unassigned or destroyed references as false.
            _canConstrainPopup = _viewportRect && _cursorPivot && _popupPositionRoot && _popupContentRoot;
            if (_canConstrainPopup == true)
            {
                _defaultPopupAnchoredPosition = _popupPositionRoot.anchoredPosition;
            }
            else
            {
                Debug.LogError("CursorHitInfoManager requires viewport and popup RectTransform references.", this);
            }
        }

        void OnEnable()
        {
            // Children may have changed while the popup was disabled, so this forces a layout
            // rebuild on the next LateUpdate.
            _hasLayoutState = false;
        }

        void OnDisable()
        {
            if (_canConstrainPopup == true)
            {
                // Leaves the popup at its default spot, so it does not reappear at the last
                // frame's corrected offset.
                _popupPositionRoot.anchoredPosition = _defaultPopupAnchoredPosition;
            }
        }

        void ResolvePerSecViews()
        {
            // Returns early only when all three views are already set; otherwise it searches all
            // children, including inactive ones.
            if (_consumePerSecView && _producePerSecView && _transportPerSecView)
            { return; }

            InfoItemPerSecView[] views = GetComponentsInChildren<InfoItemPerSecView>(true);

            for (int index = 0; index < views.Length; index++)
            {
                InfoItemPerSecView view = views[index];
                // Views are matched by exact GameObject name; the first match per name fills an
                // empty slot, and a view assigned in the inspector is never replaced.
                switch (view.gameObject.name)
                {
                    case "InfoItemPerSecConsume":
                        if (!_consumePerSecView)
                        { _consumePerSecView = view; }
                        break;

                    case "InfoItemPerSecProduce":
                        if (!_producePerSecView)
                        { _producePerSecView = view; }
                        break;

                    case "InfoItemPerSecTransport":
                        if (!_transportPerSecView)
                        { _transportPerSecView = view; }
                        break;
                }
            }
        }

        void Update()
        {
            _consumePerSecView?.Tick();
            _producePerSecView?.Tick();
            _transportPerSecView?.Tick();
        }

        void LateUpdate()
        {
            if (_canConstrainPopup == false)
            { return; }

            // The correction below is added with +=, so starting from the default position keeps
            // it from accumulating across frames.
            _popupPositionRoot.anchoredPosition = _defaultPopupAnchoredPosition;

            int layoutStateHash = CalculateLayoutStateHash();
            if (_hasLayoutState == false || layoutStateHash != _lastLayoutStateHash)
            {
                // Rebuilding makes rect sizes current before they are measured; the hash is then
                // taken again because the rebuild can change child sizes, and storing the
                // post-rebuild state avoids another rebuild next frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_popupContentRoot);
                _lastLayoutStateHash = CalculateLayoutStateHash();
                _hasLayoutState = true;
            }

            // The union of the content root and its active children, since children can extend
            // beyond the root's own rect.
            Bounds contentBounds = CalculateVisibleSectionBounds();
            Bounds cursorBounds = CalculateRectBounds(_cursorPivot);
            Vector3 correction = CalculateViewportCorrection(contentBounds, cursorBounds);
            // The correction is in viewport local space; TransformVector turns it into a
            // world-space offset, applying rotation and scale but not translation.
            _popupPositionRoot.position += _viewportRect.TransformVector(correction);
        }

        int CalculateLayoutStateHash()
        {
            // Combines values with the usual 17/31 scheme, wrapping on overflow in an unchecked
            // context. An inactive child adds only a 0, so size changes in hidden children do not
            // trigger a rebuild.
            int hash = 17;
            int childCount = _popupContentRoot.childCount;
            hash = hash * 31 + childCount;

            for (int index = 0; index < childCount; index++)
            {
                // Children without a RectTransform are skipped, but they still count toward
                // childCount in the hash.
                if (_popupContentRoot.GetChild(index) is not RectTransform child)
                { continue; }

                hash = hash * 31 + (child.gameObject.activeSelf ? 1 : 0);
                if (child.gameObject.activeSelf == true)
                {
                    hash = hash * 31 + child.rect.width.GetHashCode();
                    hash = hash * 31 + child.rect.height.GetHashCode();
                }
            }

            return hash;
        }

        Bounds CalculateVisibleSectionBounds()
        {
            Bounds bounds = CalculateRectBounds(_popupContentRoot);

            int childCount = _popupContentRoot.childCount;
            for (int index = 0; index < childCount; index++)
            {
                // Children hidden anywhere in their hierarchy are left out, so only visible
                // sections decide where the popup is placed.
                if (_popupContentRoot.GetChild(index) is not RectTransform child || child.gameObject.activeInHierarchy == false)
                { continue; }

                EncapsulateRect(ref bounds, child);
            }

            return bounds;
        }

        Bounds CalculateRectBounds(RectTransform rectTransform)
        {
            // GetWorldCorners writes the four corners into the shared buffer, and each corner is
            // then converted into the viewport's local space.
            rectTransform.GetWorldCorners(_rectCorners);

            Vector3 localCorner = _viewportRect.InverseTransformPoint(_rectCorners[0]);
            // Starts from a zero-size box at the first corner rather than a default Bounds, so the
            // origin is not wrongly included.
            Bounds bounds = new(localCorner, Vector3.zero);

            for (int index = 1; index < _rectCorners.Length; index++)
            {
                bounds.Encapsulate(_viewportRect.InverseTransformPoint(_rectCorners[index]));
            }

            return bounds;
        }

        void EncapsulateRect(ref Bounds bounds, RectTransform rectTransform)
        {
            // Grows the bounds passed in rather than resetting them, and reuses the shared corner
            // buffer.
            rectTransform.GetWorldCorners(_rectCorners);
            foreach (Vector3 corner in _rectCorners)
            {
                bounds.Encapsulate(_viewportRect.InverseTransformPoint(corner));
            }
        }

        Vector3 CalculateViewportCorrection(Bounds contentBounds, Bounds cursorBounds)
        {
            Rect viewportRect = _viewportRect.rect;
            // Clamping the margin to half the viewport size keeps safeMinimum from passing
            // safeMaximum; for example, a 60-wide viewport with a 40 margin gives 30, which
            // collapses the safe range to its centre.
            float horizontalMargin = Mathf.Min(Mathf.Max(0.0f, _viewportMargin.x), viewportRect.width * 0.5f);
            float verticalMargin = Mathf.Min(Mathf.Max(0.0f, _viewportMargin.y), viewportRect.height * 0.5f);
            Vector2 safeMinimum = new(viewportRect.xMin + horizontalMargin, viewportRect.yMin + verticalMargin);
            Vector2 safeMaximum = new(viewportRect.xMax - horizontalMargin, viewportRect.yMax - verticalMargin);
            Vector2 correction = Vector2.zero;

            // On right overflow, the popup flips to the left of the cursor. Example: content max.x
            // 520, safe max 500, cursor min.x 400 gives a correction.x of -120, which puts the
            // content's right edge at 400.
            if (contentBounds.max.x > safeMaximum.x)
            { correction.x = cursorBounds.min.x - contentBounds.max.x; }

            // On bottom overflow, the popup flips above the cursor by moving the content's bottom
            // to the cursor's top; left and top overflow are handled only by the clamp that
            // follows.
            if (contentBounds.min.y < safeMinimum.y)
            { correction.y = cursorBounds.max.y - contentBounds.min.y; }

            Vector2 correctedMinimum = (Vector2)contentBounds.min + correction;
            Vector2 correctedMaximum = (Vector2)contentBounds.max + correction;
            // After any flip, the clamp pulls back whatever still overflows; content too wide
            // keeps its right edge in view, and content too tall keeps its bottom edge in view.
            correction.x += CalculateClampOffset(correctedMinimum.x, correctedMaximum.x, safeMinimum.x, safeMaximum.x, true);
            correction.y += CalculateClampOffset(correctedMinimum.y, correctedMaximum.y, safeMinimum.y, safeMaximum.y, false);
            return correction;
        }

        static float CalculateClampOffset(float contentMin, float contentMax, float safeMin, float safeMax, bool alignToMaximumWhenOversized)
        {
            // Content larger than the safe span cannot fit, so one edge is kept. Example: content
            // 0..300 in safe 50..250 returns -50 when aligning to the maximum, and 50 when
            // aligning to the minimum.
            if (contentMax - contentMin > safeMax - safeMin)
            {
                return alignToMaximumWhenOversized == true ? safeMax - contentMax : safeMin - contentMin;
            }

            // Example: content 30..130 in safe 50..250 returns +20, which moves it right until its
            // left edge sits on the margin.
            if (contentMin < safeMin)
            { return safeMin - contentMin; }

            if (contentMax > safeMax)
            { return safeMax - contentMax; }

            return 0.0f;
        }

        public void HideInfo()
        {
            // Also resets the current per-second object, so a later SetInfo with the same object
            // installs its providers again.
            ClearPerSecInfo();
            _tradeInfo?.Clear();
            _telephoneInfo?.Clear();
            _recipeInfo?.Clear();

            this.gameObject.SetActive(false);
        }

        public void SetInfo(MapObject mapObject)
        {
            // Activated first, so every section change below happens on an active popup.
            this.gameObject.SetActive(true);

            // A null object only hides the base section here; the code below still runs, hiding
            // the quest, tag, harvestable and description sections and clearing trade, telephone
            // and recipe.
            if (mapObject == null)
            {
                ClearPerSecInfo();
                _baseInfo.gameObject.SetActive(false);
            }
            else if (mapObject.IsFound() == false)
            {
                ClearPerSecInfo();
                _tradeInfo?.Clear();
                _telephoneInfo?.Clear();
                _recipeInfo?.Clear();
                _baseInfo.gameObject.SetActive(false);
                _descActionTextBinding?.Clear();
                _descInfo.gameObject.SetActive(false);
                _questInfo.gameObject.SetActive(false);
                _tagInfo.gameObject.SetActive(false);
                _harvestableInfo.gameObject.SetActive(false);
                return;
            }
            else if (_baseInfo)
            {
                _baseInfo.gameObject.SetActive(true);
            }

            // Each flag marks a section filled during this call; after the type checks, any
            // section left unflagged is hidden or cleared, so nothing carries over from the
            // previously hovered object.
            bool hasBaseName = false;
            string descriptionText = null;
            string statusText = null;
            bool showTagInfo = false;
            bool showTradeInfo = false;
            bool showTelephoneInfo = false;
            bool showRecipeInfo = false;
            bool showHarvestableInfo = false;

            // The type checks are not exclusive, so an object matching several of them fills
            // several sections, and later matches overwrite the name, status and description set
            // by earlier ones.
            if (mapObject is HarvestableObject harvestable)
            {
                if (!_harvestableInfo)
                { return; }

                _harvestableInfo.SetHarvestable(
                    harvestable.GetHarvestableManager().GetPropertyKeeper().GetParameters(),
                    InfoDisplayContext.Runtime);
                _baseInfo.SetName(LocalizedTextGetter.GetMapObjectData(mapObject.GetNameKey()));
                hasBaseName = true;
                statusText = _stringHarvestable.GetLocalizedString();
                showHarvestableInfo = true;
            }

            // Runs for every object, which hides the harvestable section whenever the object is
            // not harvestable.
            _harvestableInfo.gameObject.SetActive(showHarvestableInfo);

            if (mapObject is FamObject fam)
            {
                _baseInfo.SetName(LocalizedTextGetter.GetCharacterData(fam.GetFamType()));
                hasBaseName = true;

                // Only craftable fams fill _famInfo and the recipe section; the status is the
                // set-recipe text when there is no ongoing recipe, and the crafting text
                // otherwise.
                if (fam is ICraftAble craftable)
                {
                    _famInfo.SetFam(fam);
                    _recipeInfo?.SetCraftable(craftable);
                    showRecipeInfo = true;

                    Recipe recipe = craftable.OnGoingRecipe;
                    statusText = recipe == null ? _stringSetRecipe.GetLocalizedString() : _stringCrafting.GetLocalizedString();

                    // The tag section appears only when the ongoing recipe produces a TagCount.
                    if (recipe?.Result is TagCount tagResult)
                    {
                        _tagInfo.gameObject.SetActive(true);
                        _tagInfo.SetInfo(tagResult.TagID);
                        showTagInfo = true;
                    }
                }
                else
                { statusText = _stringWorking.GetLocalizedString(); }
            }

            if (mapObject is PortalObjectBase portal)
            {
                _baseInfo.SetName(LocalizedTextGetter.GetMapObjectData(mapObject.GetNameKey(), true));
                hasBaseName = true;

                if (portal is IUniqueObject uniqueObject)
                {
                    string patronLabel = LocalizedTextGetter.GetMapObjectData("Admin");
                    string patronName = LocalizedTextGetter.GetPatronName(uniqueObject.Patron);
                    // The status reads as the admin label, then " : ", then the patron's name.
                    statusText = new StringBuilder().Append(patronLabel).Append(" : ").Append(patronName).ToString();
                }

                if (portal is DeliveryBox)
                { descriptionText = LocalizedTextGetter.GetMapObjectData("MainPortalDesc"); }
            }

            if (mapObject is QuestPortalObject questPortal)
            {
                _questInfo.gameObject.SetActive(true);
                _questInfo.SetQuest(questPortal.Quest);
                descriptionText = LocalizedTextGetter.GetMapObjectData("QuestPortalDesc");

                // A tag is shown only when the quest reward is an AddValueCountReward that holds a
                // TagCount.
                if (questPortal.Quest.Reward is AddValueCountReward rewardValueCount
                    && rewardValueCount.RewardValueCount is TagCount questTagReward)
                {
                    _tagInfo.gameObject.SetActive(true);
                    _tagInfo.SetInfo(questTagReward.TagID);
                    showTagInfo = true;
                }
            }
            else
            {
                // Hides the quest section for every other object, including null.
                _questInfo.gameObject.SetActive(false);
            }

            if (mapObject is TradeObject trade)
            {
                _baseInfo.SetName(LocalizedTextGetter.GetMapObjectData(trade.GetNameKey()));
                hasBaseName = true;
                statusText = GetTradeStatusText(trade);
                descriptionText = LocalizedTextGetter.GetMapObjectData("TradeDesc");
                _tradeInfo?.SetTrade(trade);
                if (_tradeInfo)
                { _tradeInfo.gameObject.SetActive(true); }
                showTradeInfo = true;
            }

            if (mapObject is TelephoneObject telephone)
            {
                _baseInfo.SetName(LocalizedTextGetter.GetMapObjectData(telephone.GetNameKey()));
                hasBaseName = true;
                statusText = LocalizedTextGetter.GetMessageData(HoldMainToUseKey);
                _telephoneInfo?.SetTelephone(telephone);
                showTelephoneInfo = true;

                // A tag reward shows the tag section and an item reward adds an item entry; any
                // other reward type is ignored.
                if (telephone.TryGetRewardValueCount(out var rewardValueCount))
                {
                    switch (rewardValueCount)
                    {
                        case TagCount tagReward:
                            _tagInfo.gameObject.SetActive(true);
                            _tagInfo.SetInfo(tagReward.TagID);
                            showTagInfo = true;
                            break;

                        case ItemCount itemReward:
                            _itemOwnTagViewCreator.AddItemList(itemReward.ItemID, InfoDisplayContext.Runtime);
                            break;
                    }
                }
            }

            // Falls back to the object's name key when no type branch has set a name.
            if (mapObject != null && hasBaseName == false)
            {
                _baseInfo.SetName(LocalizedTextGetter.GetMapObjectData(mapObject.GetNameKey()));
            }

            // The callback checks _baseInfo, since the binding can invoke it after the reference
            // is missing or destroyed.
            ActionTagTextBinding.SetText(ref _baseActionTextBinding, this, statusText, text =>
            {
                if (_baseInfo)
                { _baseInfo.SetDesc(text); }
            });

            // No description means the section is hidden and its binding cleared, so it stops
            // pushing text.
            if (descriptionText == null)
            {
                _descActionTextBinding?.Clear();
                _descInfo.gameObject.SetActive(false);
            }

            else
            {
                _descInfo.gameObject.SetActive(true);
                ActionTagTextBinding.SetText(ref _descActionTextBinding, this, descriptionText, text =>
                {
                    if (_descInfo)
                    { _descInfo.SetText(text); }
                });
            }

            // Cleanup pass: every section not flagged during this call is hidden or cleared here.
            if (showTagInfo == false)
            { _tagInfo.gameObject.SetActive(false); }

            if (showTradeInfo == false)
            { _tradeInfo?.Clear(); }

            if (showTelephoneInfo == false)
            { _telephoneInfo?.Clear(); }

            if (showRecipeInfo == false)
            { _recipeInfo?.Clear(); }

            // Runs last; SetPerSecInfo keeps the existing providers when the same object is set
            // again.
            SetPerSecInfo(mapObject);
        }

        /// <summary>
        /// Checked in order: land not owned, then completed, then demands inactive or empty, then
        /// any unsatisfied demand. A null demand counts as unsatisfied, because null?.IsSatisfied()
        /// is not true.
        /// </summary>
        static string GetTradeStatusText(TradeObject tradeObject)
        {
            if (tradeObject.IsLandOwned == false)
            { return LocalizedTextGetter.GetMessageData(HitGridNotOwnKey); }

            if (tradeObject.IsCompleted)
            { return LocalizedTextGetter.GetMessageData(RewardReceivedKey); }

            if (tradeObject.AreDemandsActivated == false || tradeObject.Demands.Count == 0)
            { return LocalizedTextGetter.GetMessageData(TradeNotFullfilledKey); }

            foreach (IDemand demand in tradeObject.Demands)
            {
                if (demand?.IsSatisfied() != true)
                { return LocalizedTextGetter.GetMessageData(TradeNotFullfilledKey); }
            }

            return LocalizedTextGetter.GetMessageData(CanReceiveRewardKey);
        }

        void SetPerSecInfo(MapObject mapObject)
        {
            // Uses reference equality, so hovering the same object frame after frame does not
            // recreate its providers.
            if (ReferenceEquals(_currentPerSecMapObject, mapObject))
            { return; }

            ClearPerSecInfo();

            if (mapObject == null)
            { return; }

            _currentPerSecMapObject = mapObject;

            // Only the first matching case runs, so a craftable object never falls into the worker
            // or transporter cases; any view not given a provider keeps the empty one set by
            // ClearPerSecInfo.
            switch (mapObject)
            {
                case ICraftAble craftable:
                    _consumePerSecView?.SetProvider(new CraftConsumeItemPerSecProvider(craftable));
                    _producePerSecView?.SetProvider(new CraftProduceItemPerSecProvider(craftable));
                    break;

                case WorkerObject workerPortal:
                    _producePerSecView?.SetProvider(new WorkerProduceItemPerSecProvider(workerPortal));
                    break;

                case TransporterObject transporterPortal:
                    _transportPerSecView?.SetProvider(new TransporterItemPerSecProvider(transporterPortal));
                    break;

                case FactoryFamObject factoryPortal:
                    _transportPerSecView?.SetProvider(new FactoryFamTransportItemPerSecProvider(factoryPortal));
                    break;

                case QuestPortalObject questPortal:
                    _transportPerSecView?.SetProvider(new QuestPortalTransportItemPerSecProvider(questPortal));
                    break;
            }
        }

        void ClearPerSecInfo()
        {
            _currentPerSecMapObject = null;
            // Views are reset to a shared empty provider rather than null, so each one always
            // holds a provider to tick.
            _consumePerSecView?.SetProvider(EmptyItemPerSecProvider.Instance);
            _producePerSecView?.SetProvider(EmptyItemPerSecProvider.Instance);
            _transportPerSecView?.SetProvider(EmptyItemPerSecProvider.Instance);
        }
    }
}
