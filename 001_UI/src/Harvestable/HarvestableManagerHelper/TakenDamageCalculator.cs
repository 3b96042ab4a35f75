/*
 * Tracks damage that builds up per output direction until it reaches the harvestable's toughness.
 * Each full toughness of damage counts as one production. CheckProduceTimes splits a hit into
 * whole productions plus a leftover, and the leftover carries over per direction. Before each use,
 * SynchronizeEffectiveToughness rescales the stored damage in proportion to any change in
 * toughness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Map.Directions;
using Map.MapObjects.IOPort;
using UnityEngine;

namespace Harvestable.HarvestableManagerHelper
{
    public class TakenDamageCalculator
    {
        private readonly Dictionary<Direction4, int> _takenDamage = new();
        private readonly HarvestablePropertyKeeper _prop;
        private readonly IOPorts _direction;
        private readonly IDisposable _viewRefreshDisposable;
        private int _currentToughness; // 前回処理時の耐久値（増減方向を判定）

        public TakenDamageCalculator(HarvestablePropertyKeeper prop, IOPorts direction)
        {
            _prop = prop;
            _direction = direction;

            // Only directions whose port is HarvestableOutput get an entry. Looking up any other
            // direction throws KeyNotFoundException.
            for (int i = 0; i < 4; i++)
            {
                Direction4 dirIndex = (Direction4)i;
                if (direction[dirIndex] == IOType.HarvestableOutput)
                {
                    _takenDamage.Add(dirIndex, 0);
                }
            }

            // Baseline toughness that later calls compare against to detect a change.
            _currentToughness = _prop.GetToughness();
        }

        // 加工回数を算出する 戻り値はProduce回数
        public int CheckProduceTimes(float damage, Direction4 dir)
        {
            // 耐久値の変化に応じて、蓄積ダメージをスケールしてから判定する
            int toughness = SynchronizeEffectiveToughness();

            // 一回あたりの総ダメージ計算
            var totalDamage = Mathf.FloorToInt(damage);
            // Example: with toughness 10, stored damage 4 and a hit of 27, DivRem gives 2
            // productions with a remainder of 7.
            var produceTimes = Math.DivRem(totalDamage, toughness, out var remainderDamage);

            // 以下分岐処理
            if (produceTimes == 0 && toughness > _takenDamage[dir] + remainderDamage)
            {
                // 生産を行わず、耐久が追加ダメージより大きいなら
                // 今回分を蓄積して終了
                _takenDamage[dir] += remainderDamage;
                return produceTimes;
            }

            // Continuing the example, 4 + 7 = 11 is at least 10. The stored damage becomes 1 and
            // the result is 3 productions.
            if (_takenDamage[dir] + remainderDamage >= toughness)
            {
                // 上記条件に紐づかないかつ
                // 耐久以上の蓄積がある場合、蓄積分+余りダメージが次に持ち越す余りダメージ
                remainderDamage = _takenDamage[dir] + remainderDamage - toughness;
                _takenDamage[dir] = remainderDamage;
                produceTimes++;
            }
            else
            {
                _takenDamage[dir] += remainderDamage;
            }


            // Normal harvest counts are only added here. The early return above always returns
            // zero productions, so skipping this line there changes nothing.
            _prop.AddHarvestedCount(produceTimes);

            return produceTimes;
        }

        public float GetCurrentProgress(Direction4 dir)
        {
            float toughness = SynchronizeEffectiveToughness();
            // Progress is stored damage divided by toughness, for example 8 / 10 gives 0.8.
            return Mathf.Clamp01(_takenDamage[dir] / toughness);
        }

        /// <summary>
        /// 耐久値の変化に応じて、方向ごとの蓄積ダメージを比例スケールする。
        /// 比例スケールにより、蓄積ダメージにバフ/デバフを掛けた場合も
        /// バフによる増加があっても最大値を超えない・中途デバフによる極端な進捗をブロックできる。
        /// </summary>
        private int SynchronizeEffectiveToughness()
        {
            int toughness = _prop.GetToughness();
            // Clamping to 1 keeps the division in DivRem and in the progress calculation from
            // dividing by zero.
            if (toughness <= 0) toughness = 1;
            if (_currentToughness <= 0) _currentToughness = 1;
            if (_currentToughness == toughness) return toughness;

            // 方向ごとの蓄積ダメージを補正
            for (int i = 0; i < 4; i++)
            {
                Direction4 dirIndex = (Direction4)i;
                if (_takenDamage.TryGetValue(dirIndex, out int takenDamage))
                {
                    // Example: stored damage 6 becomes 12 when toughness goes from 10 to 20, and 3
                    // when it goes from 10 to 5. The product is computed as a long so it cannot
                    // overflow.
                    long scaled = (long)takenDamage * toughness / _currentToughness;
                    // The result is capped at toughness minus one. Stored damage alone therefore
                    // never reaches a full production, and progress stays below 1.
                    _takenDamage[dirIndex] = (int)Math.Min(Math.Max(0L, scaled), toughness - 1L);
                }
            }

            // The new toughness becomes the baseline, so the same change is not applied a second
            // time.
            _currentToughness = toughness;
            return toughness;
        }
    }
}
