/*
 * Resolves face icon names to sprites with a binary search over a serialized entry array, builds
 * those names from a patron and an expression, and puts the result on a UI Image. The search only
 * works if the entries are sorted by ordinal order of their names; nothing here sorts them.
 */
using System;
using BaseSystem;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// 顔アイコン名をソート済みエントリから二分探索でスプライトへ変換する。
    /// </summary>
    [CreateAssetMenu(fileName = "FaceIconCatalog", menuName = "ZALRALIA/UI/Face Icon Catalog")]
    public sealed class FaceIconCatalog : ScriptableObject
    {
        [SerializeField] private Entry[] _entries = Array.Empty<Entry>();

        /// <summary>
        /// Blank names fail at once. An entry that is found but has no sprite also returns false,
        /// through the Sprite-to-bool conversion.
        /// </summary>
        public bool TryGet(string utageIconName, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(utageIconName))
            {
                return false;
            }

            var lowerIndex = 0;
            var upperIndex = _entries.Length - 1;
            while (lowerIndex <= upperIndex)
            {
                // Written as low plus half the gap so the midpoint cannot overflow; with 5 entries
                // the first probe is index 2.
                var middleIndex = lowerIndex + ((upperIndex - lowerIndex) / 2);
                var entry = _entries[middleIndex];
                // CompareOrdinal ranks a null entry or null name below any non-null string.
                var comparison = string.CompareOrdinal(entry?.UtageIconName, utageIconName);
                if (comparison < 0)
                {
                    lowerIndex = middleIndex + 1;
                }
                else if (comparison > 0)
                {
                    upperIndex = middleIndex - 1;
                }
                else
                {
                    sprite = entry?.Sprite;
                    return sprite;
                }
            }

            return false;
        }

        public bool TryGet(Patron patron, string expression, out Sprite sprite)
        {
            return TryGet(FaceIconName.Create(patron, expression), out sprite);
        }

        [Serializable]
        public sealed class Entry
        {
            [SerializeField] private string _utageIconName;
            [SerializeField] private Sprite _sprite;

            public string UtageIconName => _utageIconName;
            public Sprite Sprite => _sprite;
        }
    }

    /// <summary>
    /// BaseSystem が扱う構造値から Utage の顔アイコン名を復元する。
    /// </summary>
    public static class FaceIconName
    {
        public const string DefaultExpression = "normal";

        /// <summary>
        /// A missing or whitespace expression falls back to "normal", and any other expression is
        /// trimmed. Example: " smile " gives pic_patron_{patron}_smile, with the patron in its
        /// string form.
        /// </summary>
        public static string Create(Patron patron, string expression)
        {
            var normalizedExpression = string.IsNullOrWhiteSpace(expression) ? DefaultExpression : expression.Trim();
            return $"pic_patron_{patron}_{normalizedExpression}";
        }
    }

    public static class FaceIconImagePresenter
    {
        /// <summary>
        /// On any miss, including a missing catalog, the image is cleared and hidden instead of
        /// keeping an earlier sprite.
        /// </summary>
        public static bool Set(Image image, FaceIconCatalog catalog, string utageIconName)
        {
            if (!image)
            {
                return false;
            }

            if (catalog && catalog.TryGet(utageIconName, out var sprite))
            {
                image.sprite = sprite;
                image.enabled = true;
                return true;
            }

            image.sprite = null;
            image.enabled = false;
            return false;
        }
    }
}
