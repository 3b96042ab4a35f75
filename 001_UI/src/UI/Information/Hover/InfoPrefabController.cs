/*
 * Fills and places an info popup and supports nested popups opened from links inside it. SetInfo
 * or SetTypedInfo hides every sub-panel, then shows the one matching the ID: fam, tag, item, pact
 * thumbnail, patron or harvestable. SetParams supplies the canvas that PositionSetting needs to
 * place and clamp the popup near the cursor. Each frame Update sets AllowClose from whether the
 * cursor is inside the corners recorded at the last placement, and the hovering owner reads that
 * flag before hiding. Every 0.3 seconds Update also refreshes live pact data and scans the popup's
 * own link texts, opening a clone of this popup as a child whose AllowClose feeds back into this
 * one.
 */
using System;
using Cysharp.Threading.Tasks;
using Pact;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.Serialization;

namespace UI.Information.Hover
{
    [RequireComponent(typeof(Canvas))]
    public class InfoPrefabController : MonoBehaviour, IUIInputGeneratedOwner
    {
        [SerializeField]
        private UIInputView _generationView;

        private UIInputOwner _generatedOwner;

        /// <summary>
        /// Owner used to create the pact thumbnail and the child popup; an injected owner wins over
        /// the serialized view's owner.
        /// </summary>
        private UIInputOwner GenerationOwner => _generatedOwner ?? _generationView.GenerationOwner;

        public void InitializeGenerationOwner(UIInputOwner owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            owner.Validate();
            _generatedOwner = owner;
        }

        // Tip: 参照者を生成している側が情報を付けて設置する。

        // Inspectorから表示情報をセットしておく
        [SerializeField] private TagInfo _tagInfo;
        [SerializeField] private ItemInfo _itemInfo;
        [FormerlySerializedAs("_characterInfo")]
        [SerializeField] private FamPatronInfo _famPatronInfo;
        [SerializeField] private HarvestableInfo _harvestableInfo;
        [SerializeField] private PactThumbnailComponents _pactThumbnailPrefab;

        /// <summary>
        /// Link texts nested in this popup, gathered once in Initialize including inactive
        /// children.
        /// </summary>
        private HoverLinkTMP[] _hoverLinkTMPs;

        /// <summary>
        /// Added to the cursor's world position before clamping, so it is in world units rather
        /// than pixels.
        /// </summary>
        [SerializeField] private Vector2 _tooltipOffset;

        // Rectの座標が4つ入る（外周四角形の頂点座標）
        private readonly Vector3[] _myRectRange = new Vector3[4];
        private RectTransform _myRectTransform;

        private const float CheckInterval = 0.3f; // リンク状態をチェックする間隔（秒）
        private const int InvalidLinkIndex = -1;

        private RectTransform _canvasRectTransform;
        private Canvas _parentCanvas;
        private Canvas _canvas;
        private Camera _uiCamera;

        // マウス判定が外れても表示し続けたい条件で使う。AllowCloseのリセットに使用。
        public bool AllowClose { get; private set; }

        /// <summary>
        /// Holds 0 until Initialize calls ResetChildInfoHover, which sets it to InvalidLinkIndex.
        /// </summary>
        private int _currentLinkIndex;
        private string _currentLinkID;
        private TMPro.TMP_Text _currentLinkText;
        /// <summary>
        /// Child popup created on the first hovered link and reused afterwards.
        /// </summary>
        private InfoPrefabController _childInfoPrefab;

        // チェック処理用
        private float _elapsedTime = 0f;
        /// <summary>
        /// Lets Awake and every public entry point call Initialize, so SetParams or SetInfo work
        /// even before Awake, while the setup itself runs only once.
        /// </summary>
        private bool _isInitialized = false;
        private PactThumbnailComponents _pactThumbnailInstance;
        /// <summary>
        /// Captured in Initialize and restored by HideAllInfo, because a pact thumbnail resizes the
        /// popup to fit.
        /// </summary>
        private Vector2 _defaultSizeDelta;
        private string _currentPactKey;
        /// <summary>
        /// True only for runtime pact snapshots that report RequiresRefresh; Update then reapplies
        /// the pact every check interval.
        /// </summary>
        private bool _refreshPactWhileVisible;
        private InfoDisplayContext _displayContext;

        /// <summary>
        /// Each call raises this canvas's sorting order by one and calls AddOrderInLayer on each
        /// sub-panel, so repeated SetParams calls add up.
        /// </summary>
        private void AddOrderInLayer()
        {
            _canvas.sortingOrder += 1;

            _tagInfo.AddOrderInLayer();
            _itemInfo.AddOrderInLayer();
            _famPatronInfo.AddOrderInLayer();
            if (_harvestableInfo)
            {
                _harvestableInfo.AddOrderInLayer();
            }
        }

        private void Awake()
        {
            Initialize();
        }

        private void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            _myRectTransform = GetComponent<RectTransform>();
            _canvas = GetComponent<Canvas>();
            // The size must be recorded before HideAllInfo, which writes _defaultSizeDelta back
            // into the rect; in the other order the rect would be set to a zero size.
            _defaultSizeDelta = _myRectTransform.sizeDelta;
            HideAllInfo();
            _hoverLinkTMPs = GetComponentsInChildren<HoverLinkTMP>(true);
            ResetChildInfoHover();
            _isInitialized = true;
        }

        /// <summary>
        /// Takes the nearest Canvas on or above the given rect, and a camera only when that canvas
        /// is not Screen Space Overlay. AllowClose starts true, so a fresh popup closes on leaving
        /// the link until Update sees the cursor inside it.
        /// </summary>
        public void SetParams(RectTransform canvasRectTransform)
        {
            Initialize();
            AddOrderInLayer();

            _canvasRectTransform = canvasRectTransform;
            _parentCanvas = _canvasRectTransform
                ? _canvasRectTransform.GetComponentInParent<Canvas>()
                : null;

            _uiCamera = _parentCanvas && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _parentCanvas.worldCamera
                : null;

            ResetChildInfoHover();

            AllowClose = true;
            _elapsedTime = 0f;
        }

        public void SetActive(bool isActive)
        {
            gameObject.SetActive(isActive);
        }

        private void HideAllInfo()
        {
            // Pact tracking is reset here too, so a popup switched to another kind stops
            // refreshing the previous pact.
            _currentPactKey = null;
            _refreshPactWhileVisible = false;

            if (_myRectTransform)
            {
                _myRectTransform.sizeDelta = _defaultSizeDelta;
            }

            _tagInfo.gameObject.SetActive(false);
            _itemInfo.gameObject.SetActive(false);
            _famPatronInfo.gameObject.SetActive(false);
            if (_harvestableInfo)
            {
                _harvestableInfo.gameObject.SetActive(false);
            }

            if (_pactThumbnailInstance)
            {
                _pactThumbnailInstance.gameObject.SetActive(false);
            }
        }

        // 外部からIDを与えて、表示情報を切り替える
        public void SetInfo(string infoID, InfoDisplayContext displayContext)
        {
            Initialize();
            ResetChildInfoHover();
            HideAllInfo();
            _displayContext = displayContext;
            ApplyDisplayContextToLinkHandlers();

            // The checks run in a fixed order and the first match wins; for example, an ID listed
            // in both the tag and item databases shows the tag panel. If nothing matches, every
            // panel stays hidden.
            if (Items.ItemIDs.FAM.Contains(infoID) || Items.ItemIDs.FACTORY_FAM.Contains(infoID))
            {
                var famType = Fams.FamTypes.GetFamTypeFromCatalystID(infoID);
                _famPatronInfo.SetFam(famType);
                _famPatronInfo.gameObject.SetActive(true);
                return;
            }

            if (Items.Tag.TagDB.GetAllID().Contains(infoID))
            {
                _tagInfo.SetInfo(infoID);
                _tagInfo.gameObject.SetActive(true);
                return;
            }

            if (Items.ItemDB.GetAllID().Contains(infoID))
            {
                _itemInfo.SetInfo(infoID, false, displayContext);
                _itemInfo.gameObject.SetActive(true);
                return;
            }

            if (TrySetPactInfo(infoID, displayContext))
            {
                return;
            }

            // Enum.TryParse also accepts numeric strings, so a numeric ID that matched nothing
            // above is parsed as a patron.
            if (Enum.TryParse(infoID, out BaseSystem.Patron patronID))
            {
                // As in the typed path, the patron panel is switched active here.
                _famPatronInfo.SetPatron(patronID);
                _famPatronInfo.gameObject.SetActive(true);
                return;
            }

            if (Enum.TryParse(infoID, out Harvestable.HarvestableType harvestableID))
            {
                // A failed harvestable lookup is ignored here, leaving every panel hidden.
                TrySetHarvestableInfo(harvestableID, displayContext);
            }
        }

        /// <summary>
        /// Unlike SetInfo, the reference kind picks the panel directly, with no database membership
        /// check. It returns false, with all panels hidden, when a pact snapshot cannot be built or
        /// a patron or harvestable name does not parse or resolve.
        /// </summary>
        public bool SetTypedInfo(PactInfoReference reference, InfoDisplayContext displayContext)
        {
            Initialize();
            ResetChildInfoHover();
            HideAllInfo();
            _displayContext = displayContext;
            ApplyDisplayContextToLinkHandlers();
            var infoID = reference.StableID;

            switch (reference.Kind)
            {
                case PactInfoReferenceKind.Pact:
                    return TrySetPactInfo(infoID, displayContext);
                case PactInfoReferenceKind.Item:
                    _itemInfo.SetInfo(infoID, false, displayContext);
                    _itemInfo.gameObject.SetActive(true);
                    return true;
                case PactInfoReferenceKind.Tag:
                    _tagInfo.SetInfo(infoID);
                    _tagInfo.gameObject.SetActive(true);
                    return true;
                case PactInfoReferenceKind.Fam:
                    _famPatronInfo.SetFam(Fams.FamTypes.GetFamTypeFromCatalystID(infoID));
                    _famPatronInfo.gameObject.SetActive(true);
                    return true;
                case PactInfoReferenceKind.Patron:
                    if (Enum.TryParse(infoID, out BaseSystem.Patron patronID))
                    {
                        _famPatronInfo.SetPatron(patronID);
                        _famPatronInfo.gameObject.SetActive(true);
                        return true;
                    }

                    break;
                case PactInfoReferenceKind.Harvestable:
                    if (Enum.TryParse(infoID, out Harvestable.HarvestableType harvestableID))
                    {
                        return TrySetHarvestableInfo(harvestableID, displayContext);
                    }

                    break;
            }

            return false;
        }

        public void PositionSetting(Vector3 cursorPosition)
        {
            Initialize();

            // Does nothing until SetParams has supplied a canvas, or when the screen point cannot
            // be projected onto the canvas plane.
            if (!_canvasRectTransform)
            {
                return;
            }

            var cam = GetEffectiveCamera();

            // 1. マウス位置からワールド座標を取得（Canvas の Z を保持）
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(_canvasRectTransform, cursorPosition, cam,
                    out var worldPos))
            {
                return;
            }

            // 2. マウス下にオフセット分ずれた位置を計算
            var targetPos = worldPos + (Vector3)_tooltipOffset;

            // 3. はみ出し防止処理
            targetPos = ClampTooltipPosition(targetPos);

            // 4. ツールチップの位置を設定
            transform.position = targetPos;

            // Update tests the cursor only against these stored corners, so they describe the
            // popup as of the latest PositionSetting call.
            _myRectTransform.GetWorldCorners(_myRectRange);
        }

        /// <summary>
        /// The cursor test runs every frame so AllowClose reacts at once; the link scan and pact
        /// refresh wait until CheckInterval of unscaled time has built up.
        /// </summary>
        private void Update()
        {
            _elapsedTime += Time.unscaledDeltaTime;

            // カーソルがこのツールチップ領域内にあるかどうか
            var isOverlayCanvas = IsOverlayCanvas();
            var cameraToUse = GetEffectiveCamera();
            if (!isOverlayCanvas && !cameraToUse)
            {
                return;
            }

            var cursorPosition = new Vector2(GetCursorPosition().x, GetCursorPosition().y);

            // RectTransformUtilityでScreen上の座標をワールドに変換
            // 内外判定チェック用の座標を保持
            RectTransformUtility.ScreenPointToWorldPointInRectangle(_myRectTransform, cursorPosition, cameraToUse,
                out var cursorPosition2D);

            // GetWorldCorners orders corners bottom-left, top-left, top-right, bottom-right, so
            // [0] and [2] give the x range and [0] and [1] the y range. Example: with corners from
            // (0,0) to (200,100), a cursor at (50,40) clears AllowClose. At (250,40), AllowClose
            // becomes true only if no child popup exists or that child allows closing.
            if (_myRectRange[0].x < cursorPosition2D.x && cursorPosition2D.x < _myRectRange[2].x &&
                _myRectRange[0].y < cursorPosition2D.y && cursorPosition2D.y < _myRectRange[1].y)
            {
                // カーソルがこのツールチップ領域内に入っているのでtrue
                AllowClose = false;
            }
            else if (!_childInfoPrefab || _childInfoPrefab.AllowClose)
            {
                // 子BigPrefabがない場合、または子BigPrefabのAllowCloseがtrueの場合のみtrue
                AllowClose = true;
            }

            if (_elapsedTime > CheckInterval)
            {
                // Live pact data is re-read only while the last snapshot asked for it.
                if (_refreshPactWhileVisible && !string.IsNullOrWhiteSpace(_currentPactKey))
                {
                    RefreshPactInfo(_currentPactKey);
                }

                // チェック処理
                TMPro.TMP_Text textComponent = null;
                var linkIndex = InvalidLinkIndex;
                string linkID = null;

                // The first nested text with a link under the cursor wins, in
                // GetComponentsInChildren order.
                foreach (var link in _hoverLinkTMPs)
                {
                    var linkText = link.GetLinkedText();
                    var foundIndex = linkText
                        ? TMPro.TMP_TextUtilities.FindIntersectingLink(linkText, GetCursorPosition(), cameraToUse)
                        : InvalidLinkIndex;

                    if (foundIndex != InvalidLinkIndex)
                    {
                        textComponent = linkText;
                        linkIndex = foundIndex;
                        linkID = linkText.textInfo.linkInfo[foundIndex].GetLinkID();
                        break;
                    }
                }

                if (linkIndex != -1)
                {
                    // A change of text, index or ID opens the child for the new link; the same
                    // link leaves the child as it is.
                    if (textComponent != _currentLinkText || linkIndex != _currentLinkIndex ||
                        !string.Equals(linkID, _currentLinkID, StringComparison.Ordinal))
                    {
                        _currentLinkText = textComponent;
                        _currentLinkIndex = linkIndex;
                        _currentLinkID = linkID;
                        ShowChildPrefab(linkID);
                    }
                }
                else if (_currentLinkIndex != InvalidLinkIndex && _childInfoPrefab && _childInfoPrefab.AllowClose)
                {
                    // The child is hidden only once it allows closing, so moving the cursor from
                    // the link onto the child keeps it open.
                    ResetChildInfoHover();
                }

                // Reset after each check, so checks run on the first frame at which more than
                // CheckInterval has built up.
                _elapsedTime = 0f;
            }
        }

        private bool TrySetPactInfo(string pactKey, InfoDisplayContext displayContext)
        {
            if (!_pactThumbnailPrefab)
            {
                return false;
            }

            // Catalog context builds a catalog snapshot, and any other context a live one. A false
            // result from any step lets SetInfo continue to its patron and harvestable checks.
            var snapshotCreated = displayContext == InfoDisplayContext.Catalog
                ? PactDisplayService.TryCreateCatalogSnapshot(pactKey, out var snapshot)
                : PactDisplayService.TryCreateSnapshot(pactKey, out snapshot);
            if (!snapshotCreated)
            {
                return false;
            }

            var thumbnail = GetOrCreatePactThumbnail();
            if (!thumbnail)
            {
                return false;
            }

            thumbnail.ApplySnapshot(snapshot);
            _currentPactKey = pactKey;
            // Only runtime snapshots that ask for it are refreshed later; the popup then takes the
            // thumbnail's size.
            _refreshPactWhileVisible = displayContext == InfoDisplayContext.Runtime && snapshot.RequiresRefresh;

            if (thumbnail.transform is RectTransform thumbnailRect)
            {
                _myRectTransform.sizeDelta = thumbnailRect.sizeDelta;
            }

            return true;
        }

        private bool TrySetHarvestableInfo(Harvestable.HarvestableType harvestableType,
            InfoDisplayContext displayContext)
        {
            if (!_harvestableInfo)
            {
                return false;
            }

            Harvestable.HarvestableConfig config = null;
            Harvestable.HarvestableConfig currentConfig = null;
            // Catalog context builds a fresh list of harvestable instances on each call and takes
            // the first of the requested type. Other contexts look the type up in the live
            // HarvestableDB, where a missing DB or Configs map leaves config null.
            if (displayContext == InfoDisplayContext.Catalog)
            {
                var instanceCreator = Harvestable.HarvestableInstanceCreator.CreateInstance();
                config = instanceCreator.Find(candidate => candidate.Type == harvestableType);
            }
            else if (Harvestable.HarvestableDB.Instance?.Configs?.TryGetValue(harvestableType, out currentConfig) ==
                     true)
            {
                config = currentConfig;
            }

            if (config == null)
            {
                return false;
            }

            _harvestableInfo.SetHarvestable(config.HarvestableParameters, displayContext);
            _harvestableInfo.gameObject.SetActive(true);
            return true;
        }

        private void RefreshPactInfo(string pactKey)
        {
            // Skipped when there is no thumbnail or no snapshot can be built; the refresh flag is
            // then left unchanged, so the next interval tries again.
            if (!_pactThumbnailInstance ||
                !TryCreatePactSnapshot(pactKey, _displayContext, out var snapshot))
            {
                return;
            }

            _pactThumbnailInstance.ApplySnapshot(snapshot);
            // Refreshing stops once a snapshot no longer reports RequiresRefresh.
            _refreshPactWhileVisible = snapshot.RequiresRefresh;
        }

        private static bool TryCreatePactSnapshot(
            string pactKey,
            InfoDisplayContext displayContext,
            out PactDisplaySnapshot snapshot)
        {
            return displayContext == InfoDisplayContext.Catalog
                ? PactDisplayService.TryCreateCatalogSnapshot(pactKey, out snapshot)
                : PactDisplayService.TryCreateSnapshot(pactKey, out snapshot);
        }

        private PactThumbnailComponents GetOrCreatePactThumbnail()
        {
            if (_pactThumbnailInstance)
            {
                return _pactThumbnailInstance;
            }

            if (!_pactThumbnailPrefab)
            {
                return null;
            }

            // The thumbnail is created once as a child of this popup and starts hidden.
            _pactThumbnailInstance = UIInputFactory.Create<PactThumbnailComponents>(
                GenerationOwner,
                _pactThumbnailPrefab,
                transform,
                false);
            _pactThumbnailInstance.gameObject.SetActive(false);
            return _pactThumbnailInstance;
        }

        private void OnDisable()
        {
            // Disabling drops pact tracking, hides the thumbnail and closes any child popup, so a
            // reused popup starts without stale state.
            _currentPactKey = null;
            _refreshPactWhileVisible = false;
            if (_pactThumbnailInstance)
            {
                _pactThumbnailInstance.gameObject.SetActive(false);
            }

            ResetChildInfoHover();
        }

        private Vector3 ClampTooltipPosition(Vector3 position)
        {
            var corners = new Vector3[4];
            _canvasRectTransform.GetWorldCorners(corners); // Canvas の四隅（ワールド座標）

            // ツールチップのサイズを取得（スケールも考慮）
            var scale = _myRectTransform.lossyScale;
            // The popup's world size is its rect size times the absolute lossy scale; each axis is
            // then clamped separately inside the canvas corners.
            var tooltipSize = Vector2.Scale(
                _myRectTransform.rect.size,
                new Vector2(Mathf.Abs(scale.x), Mathf.Abs(scale.y))
            );

            var pivot = _myRectTransform.pivot;

            position.x = ClampAxis(position.x, corners[0].x, corners[2].x, tooltipSize.x, pivot.x);
            position.y = ClampAxis(position.y, corners[0].y, corners[1].y, tooltipSize.y, pivot.y);

            return position;
        }

        /// <summary>
        /// Keeps an element of the given size inside the bounds, taking account of where its pivot
        /// sits. Example: bounds 0 to 100, size 20 and pivot 0.5 allow 10 to 90, so 95 becomes 90.
        /// With size 120 the range would be 60 to 40, so the element cannot fit and is centred at
        /// 50; the negated test also sends NaN values there.
        /// </summary>
        internal static float ClampAxis(float position, float boundsMin, float boundsMax, float size, float pivot)
        {
            var min = boundsMin + size * pivot;
            var max = boundsMax - size * (1f - pivot);
            if (!(min <= max))
            {
                return (boundsMin + boundsMax) * 0.5f;
            }

            return Mathf.Clamp(position, min, max);
        }

        // 子BigPrefabを生成＆表示
        private void ShowChildPrefab(string linkID)
        {
            if (!_childInfoPrefab)
            {
                // The child is a clone of this popup created under this transform; SetParams
                // raises its sorting order, and it stays hidden until filled.
                _childInfoPrefab = UIInputFactory.Create<InfoPrefabController>(GenerationOwner, this, transform, false);
                _childInfoPrefab.SetParams(_canvasRectTransform);
                _childInfoPrefab.SetActive(false);
            }

            if (_childInfoPrefab)
            {
                // Each time a new link is hovered, the child is filled with this popup's display
                // context and placed at the cursor.
                _childInfoPrefab.SetInfo(linkID, _displayContext);

                // カーソル位置に合わせる場合
                _childInfoPrefab.PositionSetting(GetCursorPosition());

                // 有効化
                _childInfoPrefab.SetActive(true);
            }
        }

        // 子BigPrefabを非表示
        private void HideChildPrefab()
        {
            _childInfoPrefab?.SetActive(false);
        }

        private void ApplyDisplayContextToLinkHandlers()
        {
            // Nested link handlers get the same context, so their own popups show catalog or
            // runtime data to match; a changed context also hides their open popup.
            foreach (var hoverLinkTMP in _hoverLinkTMPs)
            {
                hoverLinkTMP.SetDisplayContext(_displayContext);
            }
        }

        private void ResetChildInfoHover()
        {
            // Clearing the tracked link makes the next scan treat any hovered link as new.
            _currentLinkText = null;
            _currentLinkIndex = InvalidLinkIndex;
            _currentLinkID = null;
            HideChildPrefab();
        }

        private bool IsOverlayCanvas()
        {
            return _parentCanvas != null && _parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay;
        }

        private Camera GetEffectiveCamera()
        {
            // Camera precedence is none for Screen Space Overlay, then the parent canvas's world
            // camera, then the main camera from CameraManager, cached once found.
            if (IsOverlayCanvas())
            {
                return null;
            }

            if (_parentCanvas && _parentCanvas.worldCamera)
            {
                return _parentCanvas.worldCamera;
            }

            if (!_uiCamera && CameraManager.Instance)
            {
                _uiCamera = CameraManager.Instance.MainCamera;
            }

            return _uiCamera;
        }

        // マウス位置を返す.
        private Vector3 GetCursorPosition()
        {
            return new Vector3(UnityEngine.InputSystem.Mouse.current.position.ReadValue().x,
                UnityEngine.InputSystem.Mouse.current.position.ReadValue().y, 0f);
        }
    }
}
