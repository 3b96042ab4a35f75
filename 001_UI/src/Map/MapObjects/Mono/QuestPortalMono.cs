/*
 * Drives a quest portal's demand icon and a row of reward sprites built from one serialized reward
 * renderer. SetRewardPresentation first releases earlier rewards, then clones the base renderer
 * for each extra sprite and applies the positions and scales the presentation definition computes.
 * It keeps the sprite leases until ReleaseRewardPresentation or OnDestroy disposes them. Once
 * initialised, the active-renderer list starts with the base renderer, and clones follow it in
 * sibling order with descending sorting orders. Discovery colouring changes only RGB on the icon
 * and on every listed renderer.
 */
using System;
using System.Collections.Generic;
using Map.MapObjects.PureClass.UniqueObjects;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// QuestPortalのプレハブにアタッチするモノビヘイビア用スクリプトです。
    /// </summary>
    public class QuestPortalMono : MonoBehaviour, IMapObjectDiscoveryColorTarget
    {
        [SerializeField] private SpriteRenderer _demandIcon;
        [SerializeField] private SpriteRenderer _rewardRenderer;
        /// <summary>
        /// Leases for the sprites currently shown; each release disposes and clears them.
        /// </summary>
        private PortalSpriteLeaseSet _rewardSpriteLeases;
        private readonly List<SpriteRenderer> _activeRewardRenderers = new();
        /// <summary>
        /// The base renderer's original sorting order and sibling index, captured once so clones
        /// can be ordered relative to it.
        /// </summary>
        private int _rewardRendererSortingOrder;
        private int _rewardRendererSiblingIndex;
        private bool _isRewardRendererInitialized;

        // 報酬レンダラーの初期状態を保持し、表示前は非表示にする
        private void Awake()
        {
            // Initialising before hiding captures the prefab's sorting order and puts the base
            // renderer into the active list.
            EnsureRewardRendererInitialized();
            if (_rewardRenderer)
            {
                _rewardRenderer.enabled = false;
            }
        }

        /// <summary>需要アイコンに指定のスプライトを設定する</summary>
        public void SetDemandIconSprite(Sprite sprite)
        {
            if (_demandIcon)
            {
                _demandIcon.sprite = sprite;
            }
        }

        /// <summary>表示中の報酬レンダラーのうち中央のスプライトを取得</summary>
        public Sprite GetRewardIconSprite()
        {
            EnsureRewardRendererInitialized();
            if (_activeRewardRenderers.Count == 0)
            {
                return null;
            }

            // Halving with integer division picks the middle: 3 renderers give index 1, 4 give
            // index 2, and 1 gives index 0.
            int centerIndex = _activeRewardRenderers.Count / 2;
            SpriteRenderer centerRenderer = _activeRewardRenderers[centerIndex];
            // After a release the list holds only the base renderer with its sprite cleared, so
            // the result is then null.
            return centerRenderer ? centerRenderer.sprite : null;
        }

        /// <summary>
        /// Quest表示時に取得済みのスプライトを描画器へ割り当てます。
        /// </summary>
        internal void SetRewardPresentation(
            PortalSpriteLeaseSet spriteLeases,
            PortalPresentationDefinition definition)
        {
            if (spriteLeases == null)
            {
                throw new ArgumentNullException(nameof(spriteLeases));
            }

            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            EnsureRewardRendererInitialized();
            if (_rewardRenderer == null)
            {
                throw new InvalidOperationException(
                    "Quest Portal Reward Renderer is not assigned.");
            }

            IReadOnlyList<Sprite> sprites = spriteLeases.Sprites;
            // The transforms are indexed in step with the sprites below, one per renderer.
            IReadOnlyList<PortalRewardTransform> transforms =
                definition.CalculateTransforms(sprites);
            // Earlier clones are destroyed and the old leases disposed before the new set is
            // built, even if the build later fails.
            ReleaseRewardPresentationInternal(true);
            // Index 0 is the base renderer; clones fill index 1 onward.
            List<SpriteRenderer> renderers = new(sprites.Count)
            {
                _rewardRenderer
            };
            try
            {
                for (int index = 1; index < sprites.Count; index++)
                {
                    SpriteRenderer clone = UnityEngine.Object.Instantiate(_rewardRenderer,
                        _rewardRenderer.transform.parent, false);
                    // Names count from 2, so a base named name gives clones name_2, name_3 and so
                    // on.
                    clone.name = $"{_rewardRenderer.name}_{index + 1}";
                    // Puts each clone right after the base and the earlier clones: a base at
                    // sibling 4 puts clones at 5, 6 and onward.
                    clone.transform.SetSiblingIndex(_rewardRendererSiblingIndex + index);
                    renderers.Add(clone);
                }

                for (int index = 0; index < renderers.Count; index++)
                {
                    SpriteRenderer renderer = renderers[index];
                    PortalRewardTransform rewardTransform = transforms[index];
                    renderer.sprite = sprites[index];
                    renderer.transform.localScale = rewardTransform.LocalScale;
                    renderer.transform.localPosition = rewardTransform.LocalPosition;
                    // Sorting order drops by one per index, so a base order of 10 gives 10, 9, 8
                    // and earlier renderers draw on top.
                    renderer.sortingOrder = _rewardRendererSortingOrder - index;
                    renderer.enabled = true;
                }
            }
            catch
            {
                // On failure only the clones are destroyed; the base is hidden with no sprite, the
                // exception is rethrown, and the active list stays as the release left it.
                for (int index = 1; index < renderers.Count; index++)
                {
                    DestroyRewardRenderer(renderers[index]);
                }

                _rewardRenderer.enabled = false;
                _rewardRenderer.sprite = null;
                throw;
            }

            // The list and leases are replaced only after every renderer has been set up.
            _activeRewardRenderers.Clear();
            _activeRewardRenderers.AddRange(renderers);
            _rewardSpriteLeases = spriteLeases;
        }

        /// <summary>画面消去時に報酬スプライト参照を解放して次回取得を再試行可能にする。</summary>
        internal void ReleaseRewardPresentation()
        {
            // Destroys clones, unlike OnDestroy, which only hides them and clears their sprites.
            ReleaseRewardPresentationInternal(true);
        }

        private void OnDestroy()
        {
            // Passes false, so clones are hidden and cleared but not destroyed one by one; the
            // leases are still disposed.
            ReleaseRewardPresentationInternal(false);
        }

        /// <summary>
        /// 発見状態の色を需要アイコンと表示中の全報酬レンダラーへ適用する。
        /// </summary>
        public void SetDiscoveryColorRgb(Color color)
        {
            // The icon is coloured even when no rewards are shown; initialising first puts the
            // base renderer into the list.
            MapObjectDiscoveryColorUtility.ApplyTo(_demandIcon, color);
            EnsureRewardRendererInitialized();
            foreach (SpriteRenderer renderer in _activeRewardRenderers)
            {
                MapObjectDiscoveryColorUtility.ApplyTo(renderer, color);
            }
        }

        /// <summary>プレハブ初期値を先頭報酬と共に固定する。</summary>
        private void EnsureRewardRendererInitialized()
        {
            // Runs once; if the base renderer is unassigned, nothing is recorded and the next call
            // tries again.
            if (_isRewardRendererInitialized || !_rewardRenderer)
            {
                return;
            }

            _isRewardRendererInitialized = true;
            _rewardRendererSortingOrder = _rewardRenderer.sortingOrder;
            _rewardRendererSiblingIndex = _rewardRenderer.transform.GetSiblingIndex();
            // Seeds the list with the base renderer so release and colouring can treat index 0 as
            // the base.
            _activeRewardRenderers.Add(_rewardRenderer);
        }

        /// <summary>スプライト参照を解放し、複製済み報酬だけを破棄して再利用可能にする。</summary>
        private void ReleaseRewardPresentationInternal(bool destroyAdditionalRenderers)
        {
            _rewardSpriteLeases?.Dispose();
            _rewardSpriteLeases = null;
            for (int index = 0; index < _activeRewardRenderers.Count; index++)
            {
                SpriteRenderer renderer = _activeRewardRenderers[index];
                // Skips renderers Unity has already destroyed.
                if (!renderer)
                {
                    continue;
                }

                renderer.enabled = false;
                renderer.sprite = null;
                // Index 0 is the base renderer and is never destroyed here.
                if (index > 0 && destroyAdditionalRenderers)
                {
                    DestroyRewardRenderer(renderer);
                }
            }

            _activeRewardRenderers.Clear();
            if (!_rewardRenderer)
            {
                return;
            }

            // Restores the captured sorting order and re-adds the base renderer, ready for the
            // next SetRewardPresentation.
            _rewardRenderer.sortingOrder = _rewardRendererSortingOrder;
            _activeRewardRenderers.Add(_rewardRenderer);
        }

        /// <summary>Unity 実行状態に応じて破棄する。</summary>
        private static void DestroyRewardRenderer(SpriteRenderer renderer)
        {
            if (!renderer)
            {
                return;
            }

            // In play mode destruction waits until the end of the frame; outside play mode Unity
            // does not allow Destroy, so DestroyImmediate is used.
            if (Application.isPlaying)
            {
                Destroy(renderer.gameObject);
                return;
            }

            DestroyImmediate(renderer.gameObject);
        }
    }
}
