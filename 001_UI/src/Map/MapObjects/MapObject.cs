/*
 * Holds the size of one child grid cell, with helpers that scale objects to it and list the grid
 * cells around a center. Also holds the validated bundle of name, pivot object, and lazy sprite
 * and description getters that describes a map object.
 */
using System;
using System.Collections.Generic;
using GameState;
using Newtonsoft.Json.Linq;
using R3;
using Map.FieldItem;
using UnityEngine;
using Utility.Localization;

namespace Map.MapObjects
{
    public static class GridSizeMeasure
    {
        public static readonly float CHILD_SIZE; // 子グリッドのサイズ

        /// <summary>
        /// The size is read once, when the class is first used, and stays fixed after that.
        /// </summary>
        static GridSizeMeasure() => CHILD_SIZE = Fetch();

        /// <summary>
        /// 長さ取得メソッド
        ///
        /// ※子グリッド一つ分の長さ。1x1マスの横の長さがそれに当たる。好きな数値（奇数推奨）に変えていいです。
        /// </summary>
        private static float Fetch()
        {
            return 1f;
        }

        /// <summary>
        /// Quadにしか使えない
        /// </summary>
        public static void AdjustScale(GameObject o)
        {
            var s = o.transform.localScale;
            o.transform.localScale = new(CHILD_SIZE, s.y, CHILD_SIZE);
        }

        public static void AdjustScalePlane(GameObject plane)
        {
            var s = plane.transform.localScale;
            plane.transform.localScale = new(CHILD_SIZE, s.y, CHILD_SIZE);
        }

        /// <summary>
        /// Returns absolute cell coordinates, not offsets from the center, forming a diamond of
        /// Manhattan radius range. The float radius is truncated, so 1.9 acts as 1. For center
        /// (0,0) and radius 1 the result is (0,-1), (-1,0), (0,0), (1,0), (0,1), ordered by row and
        /// then by column.
        /// </summary>
        public static List<Vector2Int> CreateGridBoundOffsets(Vector2Int center, float rangeFromCenter = 1f)
        {
            var range = (int)rangeFromCenter;
            var offsets = new List<Vector2Int>();

            for (var y = center.y - range; y <= center.y + range; y++)
            {
                for (var x = center.x - range; x <= center.x + range; x++)
                {
                    // マンハッタン距離が半径以下かを判定
                    if (Mathf.Abs(x - center.x) + Mathf.Abs(y - center.y) <= range)
                    {
                        offsets.Add(new(x, y));
                    }
                }
            }
            return offsets;
        }

        public static List<Vector2Int> CreateSquareGridBoundOffsets(Vector2Int center, uint rangeFromCenter = 1)
        {
            // Radius 1 around (0,0) gives all nine cells from (-1,-1) to (1,1), again as absolute
            // coordinates. A radius above int.MaxValue wraps negative in this unchecked cast, so
            // the loops produce an empty list.
            var range = (int)rangeFromCenter;
            var offsets = new List<Vector2Int>();

            for (var y = center.y - range; y <= center.y + range; y++)
            {
                for (var x = center.x - range; x <= center.x + range; x++)
                {
                    offsets.Add(new(x, y));
                }
            }

            return offsets;
        }
    }

    public struct MapObjectParameters
    {
        public string Name { get; }
        public GameObject Pivot { get; }
        public Func<Sprite> GetSprite { get; }
        public Func<string> GetDesc { get; }

        public MapObjectParameters(string name, GameObject pivot, Func<Sprite> getSprite, Func<string> getDesc)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name cannot be null or empty.");
            // Unity's bool conversion also rejects a pivot whose object has been destroyed, not
            // only a null reference.
            if (!pivot) throw new ArgumentNullException(nameof(pivot), "Pivot cannot be null.");

            Name = name;
            Pivot = pivot;
            GetSprite = getSprite;
            GetDesc = getDesc;
        }
        
        /// <summary>
        /// IconDataでなくLocalizedTextGetterで説明を取得するコンストラクタ
        /// </summary>
        public MapObjectParameters(string name, GameObject pivot)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name cannot be null or empty.");
            if (!pivot) throw new ArgumentNullException(nameof(pivot), "Pivot cannot be null.");

            Name = name;
            Pivot = pivot;
            GetSprite = null;
            // The description is looked up each time GetDesc is invoked, under the key formed by
            // the name plus "_D". No sprite getter is set.
            GetDesc = () => LocalizedTextGetter.GetMapObjectData(name + "_D");
        }
    }
}
