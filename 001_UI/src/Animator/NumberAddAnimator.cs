/*
 * Counts a displayed number from one value to another over a duration in real time. Intermediate
 * values are reported through IProgress, and a sound effect can play at most once per interval
 * while the value changes. Both public overloads pass floats to one generic loop together with a
 * conversion and a change test, so the int version reports only when the rounded value changes.
 * Cancellation never throws; the value reached so far is returned instead.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Animator
{
    public static class NumberAddAnimator
    {
        /// <summary>
        /// プログレスで数値部分に代入することで、途中の数値を画面に反映できる
        /// </summary>
        public static async UniTask<int> ChangeCount(
            int numberFrom,
            int numberTo,
            float duration,
            IProgress<int> progress,
            CancellationToken ct,
            float playSEIntervalSeconds = 0.4f,
            Action playSE = null
        )
        {
            // Mathf.RoundToInt rounds halves to even, so counting 0 to 10 over 1 second shows 2 at
            // 0.25 s, where Lerp gives 2.5.
            return await ChangeCountCore(
                numberFrom,
                numberTo,
                duration,
                progress,
                ct,
                playSEIntervalSeconds,
                playSE,
                x => Mathf.RoundToInt(x),
                (a, b) => a != b
            );
        }


        public static async UniTask<float> ChangeCount(
            float numberFrom,
            float numberTo,
            float duration,
            IProgress<float> progress,
            CancellationToken ct,
            float playSEIntervalSeconds = 0.4f,
            Action playSE = null
        )
        {
            // Approximately keeps tiny float differences from counting as changes.
            return await ChangeCountCore(
                numberFrom,
                numberTo,
                duration,
                progress,
                ct,
                playSEIntervalSeconds,
                playSE,
                x => x,
                (a, b) => !Mathf.Approximately(a, b)
            );
        }

        /// <summary>
        /// ChangeCount(int) / ChangeCount(float) の共通実装。
        /// <para>
        /// convert で値型を float↔T に変換し、changed で「表示値が変わったか」を判定する
        /// （int は round を通す、float は Approximately で判定）。
        /// </para>
        /// </summary>
        private static async UniTask<T> ChangeCountCore<T>(
            float numberFrom,
            float numberTo,
            float duration,
            IProgress<T> progress,
            CancellationToken ct,
            float playSEIntervalSeconds,
            Action playSE,
            Func<float, T> convert,
            Func<T, T, bool> changed)
        {
            // キャンセル時は現在値を返す（progress は報告しない）
            if (ct.IsCancellationRequested)
            {
                // When cancelled before starting, nothing is reported and no sound plays.
                return convert(numberFrom);
            }

            // duration <= 0 の場合は瞬時に遷移
            if (duration <= 0f)
            {
                var fromT = convert(numberFrom);
                var toT = convert(numberTo);
                progress?.Report(toT);
                // With no duration, the target is reported once and the sound plays once if the
                // value actually changes.
                if (playSE != null && changed(toT, fromT))
                {
                    playSE();
                }

                return toT;
            }

            // realtimeSinceStartup keeps the count running at the same pace when Time.timeScale is
            // 0.
            var start = Time.realtimeSinceStartup;
            // Backdating by one interval lets the first change play the sound immediately.
            var lastSETime = start - playSEIntervalSeconds;

            // 開始値を報告
            var hasLast = false;
            var lastVal = default(T);
            var startT = convert(numberFrom);
            // The first report always goes out because hasLast is false, but it never triggers the
            // sound.
            ReportIfChanged(progress, startT, ref hasLast, ref lastVal, changed);

            // ループ中にキャンセルされた場合は OperationCanceledException を投げずに現在値を返す
            while (true)
            {
                var now = Time.realtimeSinceStartup;
                var progressRatio = (now - start) / duration;

                // 完了判定: 最後に到達値を報告して終了
                if (progressRatio >= 1.0f)
                {
                    var endT = convert(numberTo);
                    // The exact target is reported at the end, even if the last interpolated frame
                    // came close. The sound still respects the interval.
                    if (ReportIfChanged(progress, endT, ref hasLast, ref lastVal, changed))
                    {
                        if (playSE != null && now - lastSETime >= playSEIntervalSeconds)
                        {
                            playSE();
                            lastSETime = now;
                        }
                    }

                    return endT;
                }

                var current = Mathf.Lerp(numberFrom, numberTo, progressRatio);
                var currentT = convert(current);
                if (ReportIfChanged(progress, currentT, ref hasLast, ref lastVal, changed))
                {
                    if (playSE != null && now - lastSETime >= playSEIntervalSeconds)
                    {
                        playSE();
                        lastSETime = now;
                    }
                }

                if (ct.IsCancellationRequested)
                {
                    // Checked after reporting, so the returned value matches the last one
                    // reported.
                    return currentT;
                }

                // Advances one step per Update frame.
                await UniTask.Yield(PlayerLoopTiming.Update);
            }
        }

        private static bool ReportIfChanged<T>(
            IProgress<T> progress,
            T value,
            ref bool hasLast,
            ref T last,
            Func<T, T, bool> changed)
        {
            if (progress == null)
            {
                // Without a progress receiver, the last value is still tracked, so the caller's
                // sound logic behaves the same.
                var rtnDef = !hasLast || changed(value, last);
                hasLast = true;
                last = value;
                return rtnDef;
            }

            if (!hasLast || changed(value, last))
            {
                hasLast = true;
                last = value;
                progress.Report(value);
                return true;
            }

            return false;
        }
    }
}
