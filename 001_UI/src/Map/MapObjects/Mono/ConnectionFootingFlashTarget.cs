/*
 * Briefly tints a set of mesh renderers green and fades them back, using a MaterialPropertyBlock
 * so the shared materials stay unchanged. On first use it caches each renderer's original
 * _BaseColor and/or _Color from its shared material. Flash then starts an async fade-in over 0.1 s
 * and a fade-out over 0.3 s, after which the cached colors are restored. A version counter cancels
 * running flashes: each Flash, disable and destroy bumps it, and the async loops stop as soon as
 * their version is stale. A Flash while inactive is deferred to the next OnEnable.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    public sealed class ConnectionFootingFlashTarget : MonoBehaviour
    {
        /// <summary>
        /// Original colors of one renderer, with flags for which of the two color properties its
        /// material has; a missing property's color is stored as white and never used.
        /// </summary>
        readonly struct RendererColorCache
        {
            public readonly MeshRenderer Renderer;
            public readonly bool HasBaseColor;
            public readonly Color BaseColor;
            public readonly bool HasColor;
            public readonly Color Color;

            public RendererColorCache(MeshRenderer renderer, bool hasBaseColor, Color baseColor, bool hasColor,
                Color color)
            {
                Renderer = renderer;
                HasBaseColor = hasBaseColor;
                BaseColor = baseColor;
                HasColor = hasColor;
                Color = color;
            }
        }

        const float FlashInDuration = 0.1f;
        const float FlashOutDuration = 0.3f;
        const float FlashTotalDuration = FlashInDuration + FlashOutDuration;
        /// <summary>
        /// Only RGB is taken; GetFlashColor keeps each renderer's own alpha.
        /// </summary>
        static readonly Color FlashColor = new(0f, 1f, 0f, 1f);
        static readonly int BaseColorPropertyId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorPropertyId = Shader.PropertyToID("_Color");
        static readonly RendererColorCache[] EmptyCache = Array.Empty<RendererColorCache>();

        [SerializeField] MeshRenderer[] _renderers;
        MaterialPropertyBlock _propertyBlock;
        RendererColorCache[] _rendererColorCaches;
        /// <summary>
        /// Bumped by every Flash, OnDisable and OnDestroy; a FlashAsync whose captured value no
        /// longer matches stops without touching colors.
        /// </summary>
        int _flashVersion;
        bool _isInitialized;
        bool _flashOnEnable;

        void Awake()
        {
            EnsureInitialized();
        }

        void OnEnable()
        {
            if (!_flashOnEnable)
            {
                return;
            }

            _flashOnEnable = false;
            Flash();
        }

        void OnDisable()
        {
            // Stops any running fade and puts the cached colors back, so a disabled object never
            // keeps a partial tint.
            _flashVersion++;
            _flashOnEnable = false;
            ResetColors();
        }

        void OnDestroy()
        {
            _flashVersion++;
        }

        public void Flash()
        {
            EnsureInitialized();
            // Nothing to tint when no renderer had a usable color property.
            if (_rendererColorCaches == null || _rendererColorCaches.Length == 0)
            {
                return;
            }

            if (!isActiveAndEnabled)
            {
                // Deferred until OnEnable starts it. OnDisable clears this flag, so only a Flash
                // made while inactive survives to the next enable.
                _flashOnEnable = true;
                return;
            }

            // A new id makes any earlier FlashAsync stale, so overlapping calls restart the flash
            // instead of stacking.
            int flashId = ++_flashVersion;
            FlashAsync(flashId).Forget();
        }

        void EnsureInitialized()
        {
            if (_isInitialized)
            {
                return;
            }

            _propertyBlock = new MaterialPropertyBlock();
            CacheRendererColors();
            _isInitialized = true;
        }

        async UniTask FlashAsync(int version)
        {
            // Each phase checks the version again because the component may have been disabled or
            // flashed anew while awaiting.
            await LerpColorsAsync(0f, 1f, FlashInDuration, version);
            if (_flashVersion != version)
            {
                return;
            }

            await LerpColorsAsync(1f, 0f, FlashOutDuration, version);
            if (_flashVersion != version)
            {
                return;
            }

            ResetColors();
        }

        async UniTask LerpColorsAsync(float fromRate, float toRate, float duration, int version)
        {
            // A zero or negative duration jumps straight to toRate.
            if (duration <= 0f)
            {
                if (_flashVersion != version)
                {
                    return;
                }

                ApplyFlashRate(toRate);
                return;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                if (_flashVersion != version)
                {
                    return;
                }

                // Time is added before the lerp, so the first frame is already part way. For
                // example, after 0.05 s of the 0.1 s fade-in, rate is 0.5 and the colors sit
                // halfway to green. Clamp01 stops the last frame overshooting.
                elapsed += Time.deltaTime;
                float rate = Mathf.Lerp(fromRate, toRate, Mathf.Clamp01(elapsed / duration));
                ApplyFlashRate(rate);
                await UniTask.Yield(PlayerLoopTiming.Update);
            }

            if (_flashVersion != version)
            {
                return;
            }

            ApplyFlashRate(toRate);
        }

        void CacheRendererColors()
        {
            if (_renderers == null || _renderers.Length == 0)
            {
                // Falls back to every MeshRenderer under this object, inactive ones included, and
                // keeps that list in _renderers.
                _renderers = GetComponentsInChildren<MeshRenderer>(true);
            }

            if (_renderers == null || _renderers.Length == 0)
            {
                _rendererColorCaches = EmptyCache;
                return;
            }

            RendererColorCache[] caches = new RendererColorCache[_renderers.Length];
            int cacheCount = 0;

            foreach (MeshRenderer candidate in _renderers)
            {
                // Destroyed renderers, renderers without a material, and materials with neither
                // color property are skipped.
                if (!candidate)
                {
                    continue;
                }

                Material sharedMaterial = candidate.sharedMaterial;
                if (!sharedMaterial)
                {
                    continue;
                }

                bool hasBaseColor = sharedMaterial.HasProperty(BaseColorPropertyId);
                bool hasColor = sharedMaterial.HasProperty(ColorPropertyId);
                if (!hasBaseColor && !hasColor)
                {
                    continue;
                }

                caches[cacheCount++] = new RendererColorCache(
                    candidate,
                    hasBaseColor,
                    hasBaseColor ? sharedMaterial.GetColor(BaseColorPropertyId) : Color.white,
                    hasColor,
                    hasColor ? sharedMaterial.GetColor(ColorPropertyId) : Color.white
                );
            }

            // The array was sized for every renderer; when some were skipped it is trimmed to
            // cacheCount, e.g. 5 renderers with 3 usable gives a 3-entry cache.
            if (cacheCount == caches.Length)
            {
                _rendererColorCaches = caches;
                return;
            }

            _rendererColorCaches = new RendererColorCache[cacheCount];
            Array.Copy(caches, _rendererColorCaches, cacheCount);
        }

        void ApplyFlashRate(float rate)
        {
            foreach (RendererColorCache cache in _rendererColorCaches)
            {
                MeshRenderer meshRenderer = cache.Renderer;
                if (!meshRenderer)
                {
                    continue;
                }

                // Reads the existing block first so other per-renderer overrides in it are kept
                // when the colors are written back.
                meshRenderer.GetPropertyBlock(_propertyBlock);
                if (cache.HasBaseColor)
                {
                    _propertyBlock.SetColor(BaseColorPropertyId,
                        Color.Lerp(cache.BaseColor, GetFlashColor(cache.BaseColor), rate));
                }

                if (cache.HasColor)
                {
                    _propertyBlock.SetColor(ColorPropertyId, Color.Lerp(cache.Color, GetFlashColor(cache.Color), rate));
                }

                meshRenderer.SetPropertyBlock(_propertyBlock);
            }
        }

        void ResetColors()
        {
            // Does nothing before EnsureInitialized has run, when _propertyBlock is still null.
            if (!_isInitialized || _rendererColorCaches == null)
            {
                return;
            }

            foreach (RendererColorCache cache in _rendererColorCaches)
            {
                MeshRenderer meshRenderer = cache.Renderer;
                if (!meshRenderer)
                {
                    continue;
                }

                meshRenderer.GetPropertyBlock(_propertyBlock);
                if (cache.HasBaseColor)
                {
                    _propertyBlock.SetColor(BaseColorPropertyId, cache.BaseColor);
                }

                if (cache.HasColor)
                {
                    _propertyBlock.SetColor(ColorPropertyId, cache.Color);
                }

                meshRenderer.SetPropertyBlock(_propertyBlock);
            }
        }

        static Color GetFlashColor(Color original)
        {
            return new Color(FlashColor.r, FlashColor.g, FlashColor.b, original.a);
        }
    }
}
