/*
 * Answers percentage rolls from a 64-value buffer of Random.value draws and refills the buffer
 * once it is used up. A percent of 0 or less is always false, and 100 or more is always true;
 * neither touches the buffer.
 */
using UnityEngine;

namespace Tax
{
    /// <summary>
    /// 事前に生成した乱数バッファを使って百分率の抽選を行う共通の確率処理。
    /// </summary>
    internal static class TaxProbabilityRoller
    {
        private const int RandomBufferSize = 64;
        private static readonly float[] RandomBuffer = new float[RandomBufferSize];
        /// <summary>
        /// Starting at the buffer size makes the first roll trigger a fill.
        /// </summary>
        private static int _nextIndex = RandomBufferSize;

        public static bool RollPercent(int percent)
        {
            if (percent <= 0) return false;
            if (percent >= 100) return true;

            if (_nextIndex >= RandomBuffer.Length) Refill();
            // For example, a percent of 30 succeeds when the drawn value is below 0.3.
            return RandomBuffer[_nextIndex++] < percent / 100f;
        }

        private static void Refill()
        {
            for (var i = 0; i < RandomBuffer.Length; i++) RandomBuffer[i] = Random.value;
            _nextIndex = 0;
        }
    }
}
