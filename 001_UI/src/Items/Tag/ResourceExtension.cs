/*
 * Turns a set of patrons into the tag IDs they grant, ordered as in RecordableTags.COMMON, and
 * into one string built from those tags' sprite text. ItemTag is an asset that pairs a tag ID with
 * a sprite and a Type category.
 */
using System;
using System.Collections.Generic;
using Items.Tag;
using UnityEngine;

namespace Items.Tag
{
    public static class DevelopmentSponsorResources
    {
        // 開発支援者 (BaseSystem.Patrons.TAG) のTagIDを、
        // RecordableTags.COMMON に現れる順序で抽出して返す。
        public static IReadOnlyList<string> GetTagIDs(IEnumerable<BaseSystem.Patron> patrons)
        {
            // A set, so two patrons granting the same tag yield it once.
            var collectedTags = new HashSet<string>();

            if (patrons != null)
            {
                foreach (var patron in patrons)
                {
                    // Gehenna is skipped, as is any patron with no Patrons.TAG entry; a null
                    // sequence gives an empty list.
                    if (patron == BaseSystem.Patron.Gehenna)
                        continue;
                    if (BaseSystem.Patrons.TAG.TryGetValue(patron, out var tagId))
                        collectedTags.Add(tagId);
                }
            }

            var result = new List<string>();
            // Output order comes from COMMON, not from the patrons, and collected tags missing
            // from COMMON are dropped. For example, collected tags b and a, with a listed before b
            // in COMMON, give a, b.
            foreach (var tagId in RecordableTags.COMMON)
            {
                if (collectedTags.Contains(tagId))
                    result.Add(tagId);
            }

            return result;
        }

        public static string GetSpriteDisplay(IEnumerable<BaseSystem.Patron> patrons)
        {
            var result = new List<string>();
            foreach (var tagId in GetTagIDs(patrons))
                result.Add(RecordableTags.TAG_SPRITE[tagId]);
            return string.Concat(result);
        }
    }

    public class ItemTag : ScriptableObject
    {
        public string tagID; // tagの種類

        public Sprite sprite; // 表示するスプライト

        public Type type; // タグのタイプ

        public string GetTagID() => tagID;

        public Sprite GetTagSprite() => sprite;

        public Type GetTagType() => type;

        public enum Type
        {
            Undefined = -1, // 値がない

            None = 0, // なし (default)

            Resource = 1, // 共通のリソース

            Stamp = 2, // スタンプ

            Fam = 3, // ファミリア

            Buff = 4, //強化リソース

            Relic = 5, // 遺物

            Debuff = 6, // ナーフリソース

            DebuffRelic = 7, // ナーフ遺物

            Unlocker = 8, // 解放用アイテム

            Roller = 9, // 再補充アイテム

            Currency = 10, // 通貨

            Num
        }
    }
}
