/*
 * Decides once, on Start, whether this accent object stays. Most rolls destroy the whole
 * GameObject, with _survivalRate as the chance of keeping it. A kept accent gets a random sprite
 * from _accentOptions, and its renderer moves to a random local point inside a square of
 * GridSizeMeasure.CHILD_SIZE centred on the origin. If the renderer or the options are missing, or
 * the chosen entry is null, an error is logged and the object is destroyed as well.
 */
using Map.MapObjects;
using UnityEngine;

namespace Map.Tilemaps
{
    /// <summary>
    /// タイルに追加装飾（Accent）を付与するスクリプトです。
    /// </summary>
    public class TileAccentManager : MonoBehaviour
    {
        /// <summary>
        /// Chance of keeping the accent; the default 0.066 keeps roughly one object in fifteen.
        /// </summary>
        [SerializeField] [Range(0f, 1f)] private float _survivalRate = 0.066f;
        [SerializeField] private SpriteRenderer _accentRenderer;
        [SerializeField] private float _accentHeight = -0.01f;
        [SerializeField] private System.Collections.Generic.List<Sprite> _accentOptions;

        private void Start()
        {
            // RollSurvive has already called Destroy when this fails, so Start only has to stop
            // here.
            if (!RollSurvive())
            {
                return;
            }

            if (!TryRollOption())
            {
                // Destroy takes effect at the end of the frame, so the return is still needed to
                // skip positioning.
                Destroy(gameObject);
                return;
            }

            RollPosition(_accentRenderer.transform);
        }

        /// <summary>
        /// 消失の是非を抽選します。
        /// </summary>
        private bool RollSurvive()
        {
            // The comparison is <=, so a rate of 1 keeps every object.
            if (Random.value <= _survivalRate)
            {
                return true;
            }
            Destroy(gameObject);
            return false;
        }

        /// <summary>
        /// Accentの候補から1つ抽選して設定します。
        /// </summary>
        private bool TryRollOption()
        {
            if (!_accentRenderer || _accentOptions == null || _accentOptions.Count == 0)
            {
                Debug.LogError("TileAccentManagerのAccent参照が設定されていません。", this);
                return false;
            }
            // The int overload of Random.Range excludes its upper bound, so the index is always
            // 0..Count-1.
            int option = Random.Range(0, _accentOptions.Count);
            Sprite selectedSprite = _accentOptions[option];
            if (!selectedSprite)
            {
                Debug.LogError("TileAccentManagerのAccent候補にnullが含まれています。", this);
                return false;
            }
            _accentRenderer.sprite = selectedSprite;
            return true;
        }

        /// <summary>
        /// Accentの座標を抽選します。
        /// </summary>
        private void RollPosition(Transform t)
        {
            // A Bounds centred on zero spans ±CHILD_SIZE/2 on each axis; with a size of 1, x and y
            // would land in -0.5..0.5.
            var b = new Bounds(Vector3.zero, Vector3.one * GridSizeMeasure.CHILD_SIZE);
            // Only x and y are random; z is always _accentHeight.
            var p = new Vector3(Random.Range(b.min.x, b.max.x), Random.Range(b.min.y, b.max.y), _accentHeight);
            t.localPosition = p;
        }
    }
}
