/*
 * At Awake, collects the arrow sprites of every child port and groups them by the side each port
 * reports. Callers can then show or hide all arrows, or tint one side green or red. Tinting uses a
 * shared MaterialPropertyBlock, so colors change per renderer without creating material instances.
 * Ports with no arrows, null arrows, or a side that has no prepared set are skipped.
 */
using System.Collections.Generic;
using Map.Directions;
using Map.MapObjects.Mono.Port;
using UnityEngine;

namespace Map.MapObjects.Mono.Fam
{
    public class InOutArrowMono : MonoBehaviour
    {
        readonly HashSet<SpriteRenderer> _all = new();

        readonly Dictionary<Direction4, HashSet<SpriteRenderer>> _byDirection = new();

        static readonly int BaseColorPropertyId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorPropertyId = Shader.PropertyToID("_Color");
        MaterialPropertyBlock _propertyBlock;

        void Awake()
        {
            _propertyBlock = new MaterialPropertyBlock();

            // Creates sets for each Direction4 from West up to integer value 3. A port reporting a
            // side without a set is warned about and skipped below.
            for (var direction = Direction4.West; (int)direction < 4; direction++)
                _byDirection[direction] = new HashSet<SpriteRenderer>();

            // Passing true includes inactive children, so arrows on disabled ports are tracked
            // too.
            foreach (var ioPortMono in GetComponentsInChildren<IIOPortMono>(true))
            {
                var (direction, arrows) = ioPortMono.GetArrow();
                if (arrows is not { Length: > 0 }) continue;

                if (!_byDirection.TryGetValue(direction, out var set))
                {
                    Debug.LogWarning("Invalid direction");
                    continue;
                }

                foreach (var arrow in arrows)
                    if (arrow)
                    {
                        set.Add(arrow);
                        _all.Add(arrow);
                    }
            }
        }

        public void SetEnabled(bool enable)
        {
            foreach (var renderer in _all)
                if (renderer)
                    renderer.enabled = enable;
        }

        /// <summary>
        /// Throws for a side that has no set, unlike Awake, which only logs a warning.
        /// </summary>
        void SetColor(Direction4 d, Color c)
        {
            if (!_byDirection.TryGetValue(d, out var set))
                throw new System.ArgumentOutOfRangeException(nameof(d), d, null);

            foreach (var r in set)
                SetRendererColor(r, c);
        }

        void SetRendererColor(SpriteRenderer renderer, Color color)
        {
            if (!renderer) return;
            // Reads the renderer's current block first so its other overrides are kept. It then
            // sets whichever of the two color properties the shared material actually has.
            renderer.GetPropertyBlock(_propertyBlock);
            var cachedMaterial = renderer.sharedMaterial;
            if (cachedMaterial && cachedMaterial.HasProperty(BaseColorPropertyId))
                _propertyBlock.SetColor(BaseColorPropertyId, color);
            if (cachedMaterial && cachedMaterial.HasProperty(ColorPropertyId))
                _propertyBlock.SetColor(ColorPropertyId, color);
            renderer.SetPropertyBlock(_propertyBlock);
        }

        public void SetTrueColor(Direction4 d)
        {
            SetColor(d, Color.green);
        }

        public void SetFalseColor(Direction4 d)
        {
            SetColor(d, Color.red);
        }
    }
}
