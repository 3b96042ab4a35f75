/*
 * Holds one portal's serialized presentation settings, checks them for its layout mode, and turns
 * reward sprites into local scale and position values. LegacyExact returns a fixed scale and
 * position. HorizontalList places several sprites in equal cells measured in layout pixels. Any
 * other mode fits a single sprite's bounds into _fitSize. CalculateTransforms is the entry point
 * for all of these: it validates first, then either sends the one sprite to CalculateTransform or
 * builds the row using CalculateHorizontalListWidthPixels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    [Serializable]
    public sealed class PortalPresentationDefinition
    {
        [SerializeField] private string _portalID;
        [SerializeField] private PortalPresentationSpriteSource _spriteSource;
        [SerializeField] private string _spriteAddress;
        [SerializeField] private PortalPresentationLayoutMode _layoutMode;
        /// <summary>
        /// Pixel-valued settings are divided by _layoutPixelsPerUnit to become local units; with
        /// the default of 100, a 64-pixel element is 0.64 units.
        /// </summary>
        [SerializeField] private float _edgePaddingPixels;
        [SerializeField] private float _legacyUniformScale = 1f;
        [SerializeField] private Vector3 _legacyLocalPosition = new(0f, 0.5f, 0f);
        [SerializeField] private Vector2 _fitSize = new(0.64f, 0.64f);
        [SerializeField] private Vector3 _anchorLocalPosition = new(0f, 0.5f, 0f);
        [SerializeField] private float _scaleMultiplier = 1f;
        [SerializeField] private float _elementSizePixels = 64f;
        /// <summary>
        /// A negative gap makes neighbouring cells overlap. Validate requires the gap to stay above
        /// minus the element size, so the step between cell centres stays positive.
        /// </summary>
        [SerializeField] private float _gapPixels = -6.4f;
        [SerializeField] private float _layoutPixelsPerUnit = 100f;

        public PortalPresentationDefinition(
            string portalID,
            PortalPresentationSpriteSource spriteSource,
            string spriteAddress,
            PortalPresentationLayoutMode layoutMode,
            float legacyUniformScale,
            Vector3 legacyLocalPosition,
            Vector2 fitSize,
            Vector3 anchorLocalPosition,
            float scaleMultiplier,
            float elementSizePixels = 64f,
            float edgePaddingPixels = 0f,
            float gapPixels = -6.4f,
            float layoutPixelsPerUnit = 100f)
        {
            _portalID = portalID;
            _spriteSource = spriteSource;
            _spriteAddress = spriteAddress;
            _layoutMode = layoutMode;
            _legacyUniformScale = legacyUniformScale;
            _legacyLocalPosition = legacyLocalPosition;
            _fitSize = fitSize;
            _anchorLocalPosition = anchorLocalPosition;
            _scaleMultiplier = scaleMultiplier;
            _elementSizePixels = elementSizePixels;
            _edgePaddingPixels = edgePaddingPixels;
            _gapPixels = gapPixels;
            _layoutPixelsPerUnit = layoutPixelsPerUnit;
        }

        public string PortalID => _portalID;
        public PortalPresentationSpriteSource SpriteSource => _spriteSource;
        public string SpriteAddress => _spriteAddress;
        public PortalPresentationLayoutMode LayoutMode => _layoutMode;
        public float ElementSizePixels => _elementSizePixels;
        public float EdgePaddingPixels => _edgePaddingPixels;
        public float GapPixels => _gapPixels;
        public float LayoutPixelsPerUnit => _layoutPixelsPerUnit;

        /// <summary>
        /// The rules depend on the mode. HorizontalList must use VisualContent, and no other mode
        /// may. An AddressableSprite source needs a non-blank address. LegacyExact needs only a
        /// finite positive scale. The remaining modes need a finite positive fit size and
        /// multiplier.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(_portalID))
                throw new InvalidOperationException("Portal presentation requires a Portal ID.");
            if (_layoutMode == PortalPresentationLayoutMode.HorizontalList)
            {
                if (_spriteSource != PortalPresentationSpriteSource.VisualContent)
                    throw new InvalidOperationException(
                        $"Portal horizontal layout requires visual content: {_portalID}");
                if (!IsFinitePositive(_elementSizePixels) ||
                    !IsFiniteNonNegative(_edgePaddingPixels) ||
                    !IsFinite(_gapPixels) ||
                    _gapPixels <= -_elementSizePixels ||
                    !IsFinitePositive(_layoutPixelsPerUnit) ||
                    !IsFinitePositive(_fitSize.x) || !IsFinitePositive(_fitSize.y) ||
                    !IsFinitePositive(_scaleMultiplier))
                    throw new InvalidOperationException(
                        $"Portal horizontal layout has invalid pixel settings: {_portalID}");
                return;
            }

            if (_spriteSource == PortalPresentationSpriteSource.VisualContent)
                throw new InvalidOperationException(
                    $"Portal visual content requires a horizontal layout: {_portalID}");

            if (_spriteSource == PortalPresentationSpriteSource.AddressableSprite &&
                string.IsNullOrWhiteSpace(_spriteAddress))
                throw new InvalidOperationException(
                    $"Portal presentation requires a Sprite address: {_portalID}");
            if (_layoutMode == PortalPresentationLayoutMode.LegacyExact)
            {
                if (!IsFinitePositive(_legacyUniformScale))
                    throw new InvalidOperationException(
                        $"Portal legacy scale must be finite and positive: {_portalID}");
                return;
            }

            if (!IsFinitePositive(_fitSize.x) || !IsFinitePositive(_fitSize.y) ||
                !IsFinitePositive(_scaleMultiplier))
                throw new InvalidOperationException(
                    $"Portal contain layout requires a positive fit size and multiplier: {_portalID}");
        }

        public PortalRewardTransform CalculateTransform(Sprite sprite)
        {
            // This method does not call Validate itself; CalculateTransforms does before routing
            // here.
            if (!sprite) throw new ArgumentNullException(nameof(sprite));
            if (_layoutMode == PortalPresentationLayoutMode.HorizontalList)
                throw new InvalidOperationException(
                    $"Portal horizontal layout requires a Sprite collection: {_portalID}");
            if (_layoutMode == PortalPresentationLayoutMode.LegacyExact)
                return new PortalRewardTransform(Vector3.one * _legacyUniformScale, _legacyLocalPosition);

            var bounds = sprite.bounds;
            if (bounds.size.x <= Mathf.Epsilon || bounds.size.y <= Mathf.Epsilon)
                throw new InvalidOperationException(
                    $"Portal Sprite has empty bounds: {_portalID}, Sprite={sprite.name}");
            // The smaller axis ratio makes the whole sprite fit. A 1.28 x 0.64 sprite with a 0.64
            // x 0.64 fit and multiplier 1 gets min(0.5, 1) = 0.5.
            var uniformScale = Mathf.Min(_fitSize.x / bounds.size.x, _fitSize.y / bounds.size.y)
                               * _scaleMultiplier;
            // Subtracting the scaled bounds centre puts the sprite's visual centre on the anchor:
            // a centre of (0, 0.32) at scale 0.5 with anchor (0, 0.5) gives (0, 0.34).
            var localPosition = _anchorLocalPosition - bounds.center * uniformScale;
            return new PortalRewardTransform(Vector3.one * uniformScale, localPosition);
        }

        public IReadOnlyList<PortalRewardTransform> CalculateTransforms(IReadOnlyList<Sprite> sprites)
        {
            if (sprites == null) throw new ArgumentNullException(nameof(sprites));
            if (sprites.Count == 0)
                throw new ArgumentException("Portal presentation requires at least one Sprite.",
                    nameof(sprites));
            Validate();
            if (_layoutMode != PortalPresentationLayoutMode.HorizontalList)
            {
                if (sprites.Count != 1)
                    throw new InvalidOperationException(
                        $"Portal single-Sprite layout received {sprites.Count} Sprites: {_portalID}");
                return new[] { CalculateTransform(sprites[0]) };
            }

            var elementSize = _elementSizePixels / _layoutPixelsPerUnit;
            var edgePadding = _edgePaddingPixels / _layoutPixelsPerUnit;
            var gap = _gapPixels / _layoutPixelsPerUnit;
            // With the defaults and three sprites, the width is 179.2 pixels, or 1.792 units.
            // widthScale is then 0.64 / 1.792 ≈ 0.357 and heightScale is 0.64 / 0.64 = 1, so the
            // row is shrunk to fit its width.
            var width = CalculateHorizontalListWidthPixels(sprites.Count) / _layoutPixelsPerUnit;
            var widthScale = _fitSize.x / width;
            var heightScale = _fitSize.y / elementSize;
            var uniformScale = Mathf.Min(widthScale, heightScale) * _scaleMultiplier;
            // Cell centres start half a cell in from the left padding and advance by element plus
            // gap. In the example they are -0.896 + 0.32 = -0.576, then 0 and 0.576, which
            // uniformScale turns into about -0.206, 0 and 0.206.
            var firstCenterX = -width * 0.5f + edgePadding + elementSize * 0.5f;
            var step = elementSize + gap;
            var results = new PortalRewardTransform[sprites.Count];
            for (var index = 0; index < sprites.Count; index++)
            {
                var sprite = sprites[index];
                if (!sprite)
                    throw new ArgumentNullException($"{nameof(sprites)}[{index}]");
                var bounds = sprite.bounds;
                if (bounds.size.x <= Mathf.Epsilon || bounds.size.y <= Mathf.Epsilon)
                    throw new InvalidOperationException(
                        $"Portal Sprite has empty bounds: {_portalID}, Sprite={sprite.name}");
                // Each sprite is first fitted into a square cell by its own bounds and then shrunk
                // by the row scale. A 1 x 1 sprite in the example gets 0.64 × 0.357 ≈ 0.229, so
                // sprites of different sizes fill their cells alike.
                var fitUniformScale = Mathf.Min(
                    elementSize / bounds.size.x,
                    elementSize / bounds.size.y) * uniformScale;
                var cellCenter =
                    _anchorLocalPosition +
                    new Vector3((firstCenterX + index * step) * uniformScale, 0f, 0f);
                // The position moves the scaled bounds centre onto the cell centre, as in the
                // single-sprite case.
                results[index] = new PortalRewardTransform(
                    Vector3.one * fitUniformScale,
                    cellCenter - bounds.center * fitUniformScale);
            }

            return results;
        }

        public float CalculateHorizontalListWidthPixels(int elementCount)
        {
            Validate();
            if (_layoutMode != PortalPresentationLayoutMode.HorizontalList)
                throw new InvalidOperationException(
                    $"Portal layout does not define a horizontal width: {_portalID}");
            if (elementCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(elementCount), elementCount, null);
            // Adds both paddings, all elements, and one gap fewer than there are elements; three
            // default elements give 0 + 192 - 12.8 = 179.2.
            return _edgePaddingPixels * 2f +
                   elementCount * _elementSizePixels +
                   (elementCount - 1) * _gapPixels;
        }

        /// <summary>
        /// NaN already fails value &gt; 0, so here IsFinite only rules out positive infinity.
        /// </summary>
        private static bool IsFinitePositive(float value) => value > 0f && IsFinite(value);

        private static bool IsFiniteNonNegative(float value) => value >= 0f && IsFinite(value);

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
