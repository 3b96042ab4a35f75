/*
 * Shows one hover panel at a time for a scene, either a Perk cell or a future-update description,
 * on behalf of the UnlockPerkHoverTrigger that last called Show. Show records the owner and
 * alignment settings, hides the previous content, fills the chosen panel and positions it, while
 * Hide acts only for the current owner. Positioning resets the panel to its authored anchored
 * position, rebuilds layout, optionally aligns it horizontally to the screen or to a target, and
 * finally shifts it to stay inside the safe bounds. A request version makes late Perk sprite loads
 * for an outdated request do nothing.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Unlocks.Perks;
using UI.Information;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Perks
{
    /// <summary>
    /// Scene-scoped Perk hover surface.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UnlockPerkHoverPresenter : MonoBehaviour
    {
        /// <summary>
        /// Key passed to PerkDescMaster to fetch the future-update condition text.
        /// </summary>
        private const string FutureUpdateConditionKey = "ConditionOnUpdate";

        /// <summary>
        /// Rectangle the shown content is clamped into; without it PositionActiveContent returns
        /// early and the panel keeps its authored position.
        /// </summary>
        [SerializeField]
        private RectTransform _safeBounds;

        /// <summary>
        /// Read only by ScreenCenter alignment; when unset, that alignment is skipped.
        /// </summary>
        [SerializeField]
        private RectTransform _screenBounds;

        [SerializeField]
        private PerkCellComponents _perkCell;

        [SerializeField]
        private DescInfo _futureUpdateInfo;

        /// <summary>
        /// Made non-interactive and raycast-transparent in Initialize, so the hover content
        /// receives no pointer input and does not block raycasts.
        /// </summary>
        [SerializeField]
        private CanvasGroup _passiveContentGroup;

        /// <summary>
        /// Reused buffers for GetWorldCorners, which fills bottom-left, top-left, top-right and
        /// bottom-right; indices 0 and 2 are read as the minimum and maximum corners.
        /// </summary>
        private readonly Vector3[] _contentCorners = new Vector3[4];
        private readonly Vector3[] _safeBoundsCorners = new Vector3[4];
        private readonly Vector3[] _screenBoundsCorners = new Vector3[4];
        private readonly Vector3[] _targetCorners = new Vector3[4];

        private bool _isInitialized;
        private UnlockPerkHoverTrigger _owner;
        private RectTransform _activeContent;
        private RectTransform _alignmentTarget;
        private UnlockPerkHoverHorizontalAlignment _horizontalAlignment;
        private float _horizontalGap;
        /// <summary>
        /// Anchored positions captured once before any repositioning; each positioning pass starts
        /// from them, so earlier alignment and clamp shifts never accumulate.
        /// </summary>
        private Vector2 _perkCellAuthoredPosition;
        private Vector2 _futureUpdateInfoAuthoredPosition;
        /// <summary>
        /// Bumped by every Show and HideAll; a pending sprite load applies only if its captured
        /// value still equals this.
        /// </summary>
        private int _requestVersion;
        private bool _hasCachedAuthoredPositions;
        /// <summary>
        /// Set for the duration of PositionActiveContent to stop re-entry, including from
        /// OnRectTransformDimensionsChange while a pass is running.
        /// </summary>
        private bool _isClamping;

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Runs only once, from Awake or earlier from UnlockPerkHoverTrigger.Configure, so a
        /// presenter used before its Awake still starts hidden with its positions cached.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            if (_passiveContentGroup)
            {
                _passiveContentGroup.interactable = false;
                _passiveContentGroup.blocksRaycasts = false;
            }

            CacheAuthoredPositions();
            HideAll();
        }

        /// <summary>
        /// IsChildOf also matches the panel's own transform, so the panel root counts as content
        /// too.
        /// </summary>
        public bool ContainsContent(Transform target)
        {
            return target && ((_perkCell && target.IsChildOf(_perkCell.transform))
                || (_futureUpdateInfo && target.IsChildOf(_futureUpdateInfo.transform)));
        }

        private void OnDisable()
        {
            HideAll();
        }

        /// <summary>
        /// Repositions when this rect is resized, but only while visible content exists and no
        /// positioning pass is running.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (_isClamping || !_activeContent || !_activeContent.gameObject.activeInHierarchy)
            {
                return;
            }

            PositionActiveContent();
        }

        public void Show(
            UnlockPerkHoverTrigger owner,
            UnlockPerkHoverContent content,
            RectTransform alignmentTarget,
            UnlockPerkHoverHorizontalAlignment horizontalAlignment,
            float horizontalGap)
        {
            // Hide is owner-checked, so a rejected request from a trigger that does not own the
            // presenter leaves the current panel visible.
            if (!owner || !content.CanShow)
            {
                Hide(owner);
                return;
            }

            // A no-op after the first call; it ensures authored positions exist even if Initialize
            // has not run yet.
            CacheAuthoredPositions();
            _owner = owner;
            _alignmentTarget = alignmentTarget;
            _horizontalAlignment = horizontalAlignment;
            _horizontalGap = horizontalGap;
            // The version is bumped before the old content is hidden, so a sprite load still
            // pending for the previous Perk is discarded.
            _requestVersion++;

            var requestVersion = _requestVersion;
            HideContent();
            // Any other kind leaves both panels hidden while the owner and alignment stay
            // recorded.
            switch (content.Kind)
            {
                case UnlockPerkHoverContentKind.Perk:
                    ShowPerk(content.Perk, requestVersion);
                    break;

                case UnlockPerkHoverContentKind.FutureUpdate:
                    ShowFutureUpdate();
                    break;
            }
        }

        public void Hide(UnlockPerkHoverTrigger owner)
        {
            if (_owner != owner)
            {
                return;
            }

            HideAll();
        }

        private void ShowPerk(PerkProperty perk, int requestVersion)
        {
            if (!_perkCell || perk == null)
            {
                return;
            }

            _perkCell.SetPerk(perk);
            _activeContent = _perkCell.transform as RectTransform;
            PositionActiveContent();
            // The cell is shown and positioned at once; the sprite arrives later and is applied
            // only if this request is still current.
            LoadPerkSpriteAsync(perk, requestVersion).Forget();
        }

        private void ShowFutureUpdate()
        {
            if (!_futureUpdateInfo)
            {
                return;
            }

            _futureUpdateInfo.gameObject.SetActive(true);
            _futureUpdateInfo.SetText(PerkDescMaster.GetConditionText(FutureUpdateConditionKey));
            _activeContent = _futureUpdateInfo.transform as RectTransform;
            PositionActiveContent();
        }

        private async UniTask LoadPerkSpriteAsync(PerkProperty perk, int requestVersion)
        {
            try
            {
                await perk.LoadSpriteAsync(this.GetCancellationTokenOnDestroy());
            }
            catch (System.OperationCanceledException)
            {
                return;
            }

            // The result is dropped if the presenter was destroyed or disabled, a newer Show or
            // Hide ran, the owner is gone or inactive, or the cell now shows a different Perk.
            if (!this || !isActiveAndEnabled || requestVersion != _requestVersion
                || !_owner || !_owner.isActiveAndEnabled || !_perkCell || _perkCell.Perk != perk)
            {
                return;
            }

            // The same Perk is applied again after its sprite has loaded, and positioning reruns
            // in case the cell's size changed.
            _perkCell.SetPerk(perk);
            PositionActiveContent();
        }

        /// <summary>
        /// Resets the owner and alignment to the Authored defaults and bumps the version, so
        /// pending sprite loads no longer apply.
        /// </summary>
        private void HideAll()
        {
            _owner = null;
            _alignmentTarget = null;
            _horizontalAlignment = UnlockPerkHoverHorizontalAlignment.Authored;
            _horizontalGap = 0f;
            _requestVersion++;
            HideContent();
        }

        private void HideContent()
        {
            _activeContent = null;
            if (_perkCell)
            {
                // The Perk cell is cleared through SetPerk(null) rather than by deactivating its
                // GameObject.
                _perkCell.SetPerk(null);
            }

            if (_futureUpdateInfo)
            {
                _futureUpdateInfo.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Later calls return immediately, so the stored positions come from the first call, made
        /// from Initialize or Show before anything was moved.
        /// </summary>
        private void CacheAuthoredPositions()
        {
            if (_hasCachedAuthoredPositions)
            {
                return;
            }

            if (_perkCell)
            {
                if (_perkCell.transform is RectTransform perkRect)
                {
                    _perkCellAuthoredPosition = perkRect.anchoredPosition;
                }
            }

            if (_futureUpdateInfo)
            {
                if (_futureUpdateInfo.transform is RectTransform infoRect)
                {
                    _futureUpdateInfoAuthoredPosition = infoRect.anchoredPosition;
                }
            }

            _hasCachedAuthoredPositions = true;
        }

        private void ResetActiveContentPosition()
        {
            if (!_activeContent)
            {
                return;
            }

            if (_perkCell && _activeContent == _perkCell.transform)
            {
                _activeContent.anchoredPosition = _perkCellAuthoredPosition;
                return;
            }

            if (_futureUpdateInfo && _activeContent == _futureUpdateInfo.transform)
            {
                _activeContent.anchoredPosition = _futureUpdateInfoAuthoredPosition;
            }
        }

        /// <summary>
        /// Order matters: reset first so the shifts are not cumulative, rebuild layout so the
        /// corners reflect the current content size, align, then clamp last so the safe bounds
        /// override the requested alignment.
        /// </summary>
        private void PositionActiveContent()
        {
            if (!_activeContent || !_safeBounds || _isClamping)
            {
                return;
            }

            _isClamping = true;
            try
            {
                ResetActiveContentPosition();
                // Forces pending canvas and layout updates, so the world corners read below
                // reflect the new text or Perk rather than the previous frame's size.
                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(_activeContent);
                AlignActiveContentHorizontally();
                _activeContent.GetWorldCorners(_contentCorners);
                _safeBounds.GetWorldCorners(_safeBoundsCorners);
                var clampDelta = CalculateClampDelta(_contentCorners, _safeBoundsCorners);
                _activeContent.position += new Vector3(clampDelta.x, clampDelta.y, 0f);
            }
            finally
            {
                _isClamping = false;
            }
        }

        private void AlignActiveContentHorizontally()
        {
            if (_horizontalAlignment == UnlockPerkHoverHorizontalAlignment.Authored)
            {
                return;
            }

            _activeContent.GetWorldCorners(_contentCorners);
            // The gap is authored in the safe bounds' local units; TransformVector converts it to
            // world units and Abs drops any sign from a mirrored scale. Example: gap 20 at scale
            // 0.5 gives 10.
            var horizontalGap = Mathf.Abs(_safeBounds.TransformVector(new Vector3(_horizontalGap, 0f)).x);
            float deltaX;
            switch (_horizontalAlignment)
            {
                case UnlockPerkHoverHorizontalAlignment.ScreenCenter:
                    if (!_screenBounds) return;
                    _screenBounds.GetWorldCorners(_screenBoundsCorners);
                    deltaX = CalculateHorizontalAlignmentDelta(
                        _contentCorners, _screenBoundsCorners, null, _horizontalAlignment, horizontalGap);
                    break;

                case UnlockPerkHoverHorizontalAlignment.TargetRight:
                case UnlockPerkHoverHorizontalAlignment.TargetLeft:
                case UnlockPerkHoverHorizontalAlignment.TargetCenter:
                    if (!_alignmentTarget) return;
                    _alignmentTarget.GetWorldCorners(_targetCorners);
                    deltaX = CalculateHorizontalAlignmentDelta(
                        _contentCorners, null, _targetCorners, _horizontalAlignment, horizontalGap);
                    break;

                default:
                    return;
            }

            _activeContent.position += new Vector3(deltaX, 0f, 0f);
        }

        /// <summary>
        /// Returns the world-space X shift for the requested alignment, or 0 for Authored, unknown
        /// kinds or missing or short corner lists. Example for TargetRight: target right edge 100,
        /// gap 10 and content left 40 give 70, moving the content's left edge to 110.
        /// </summary>
        public static float CalculateHorizontalAlignmentDelta(
            IReadOnlyList<Vector3> contentCorners,
            IReadOnlyList<Vector3> screenBoundsCorners,
            IReadOnlyList<Vector3> targetCorners,
            UnlockPerkHoverHorizontalAlignment horizontalAlignment,
            float horizontalGap)
        {
            if (contentCorners == null || contentCorners.Count < 4)
            {
                return 0f;
            }

            var contentLeft = contentCorners[0].x;
            var contentRight = contentCorners[2].x;
            switch (horizontalAlignment)
            {
                case UnlockPerkHoverHorizontalAlignment.ScreenCenter:
                    if (screenBoundsCorners == null || screenBoundsCorners.Count < 4) return 0f;
                    var screenCenter = (screenBoundsCorners[0].x + screenBoundsCorners[2].x) * 0.5f;
                    var contentCenter = (contentLeft + contentRight) * 0.5f;
                    return screenCenter - contentCenter;

                case UnlockPerkHoverHorizontalAlignment.TargetRight:
                    return targetCorners == null || targetCorners.Count < 4
                        ? 0f
                        : targetCorners[2].x + horizontalGap - contentLeft;

                // TargetLeft lines up the left edges and ignores the gap.
                case UnlockPerkHoverHorizontalAlignment.TargetLeft:
                    return targetCorners == null || targetCorners.Count < 4
                        ? 0f
                        : targetCorners[0].x - contentLeft;

                case UnlockPerkHoverHorizontalAlignment.TargetCenter:
                    if (targetCorners == null || targetCorners.Count < 4) return 0f;
                    var targetCenter = (targetCorners[0].x + targetCorners[2].x) * 0.5f;
                    var horizontalContentCenter = (contentLeft + contentRight) * 0.5f;
                    return targetCenter - horizontalContentCenter;

                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Computes the shift on each axis independently from corners 0 and 2 of both rectangles,
        /// returning zero when either list is missing or short.
        /// </summary>
        public static Vector2 CalculateClampDelta(
            IReadOnlyList<Vector3> contentCorners,
            IReadOnlyList<Vector3> safeBoundsCorners)
        {
            if (contentCorners == null || contentCorners.Count < 4
                || safeBoundsCorners == null || safeBoundsCorners.Count < 4)
            {
                return Vector2.zero;
            }

            var contentLeft = contentCorners[0].x;
            var contentRight = contentCorners[2].x;
            var contentBottom = contentCorners[0].y;
            var contentTop = contentCorners[2].y;
            var boundsLeft = safeBoundsCorners[0].x;
            var boundsRight = safeBoundsCorners[2].x;
            var boundsBottom = safeBoundsCorners[0].y;
            var boundsTop = safeBoundsCorners[2].y;
            var deltaX = CalculateAxisDelta(contentLeft, contentRight, boundsLeft, boundsRight);
            var deltaY = CalculateAxisDelta(contentBottom, contentTop, boundsBottom, boundsTop);
            return new Vector2(deltaX, deltaY);
        }

        /// <summary>
        /// Examples: content 50..130 in bounds 0..100 fits in length but overflows on the right, so
        /// it gets -30. Content 0..150 in bounds 0..100 is longer, so it gets ((0+100)-0-150)/2 =
        /// -25, which moves its centre from 75 to 50.
        /// </summary>
        private static float CalculateAxisDelta(float contentMin, float contentMax, float boundsMin, float boundsMax)
        {
            // Content larger than the bounds is centered on them.
            var contentLength = contentMax - contentMin;
            var boundsLength = boundsMax - boundsMin;
            if (contentLength > boundsLength)
            {
                return ((boundsMin + boundsMax) - contentMin - contentMax) * 0.5f;
            }

            if (contentMin < boundsMin)
            {
                return boundsMin - contentMin;
            }

            if (contentMax > boundsMax)
            {
                return boundsMax - contentMax;
            }

            return 0f;
        }
    }
}
