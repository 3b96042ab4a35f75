/*
 * Keeps a process-wide, append-only list of pact snapshots and announces each addition twice:
 * through a plain event and through an R3 subject. Add ignores a null snapshot and throws on a
 * null source. It then appends, raises Added, and emits an entry pairing the snapshot with its
 * source, in that order. Clear empties only the list; it raises nothing and keeps subscribers
 * attached. GetSnapshots returns the live list, not a copy.
 */
using System;
using System.Collections.Generic;
using R3;
using UI.SelectableWindow.Cell;

namespace UI.PactHistory
{
    /// <summary>
    /// Overview 用に、誓約画像と描画済みテキスト座標の軽量スナップショットを累積保持する。
    /// </summary>
    public static class PactHistoryStore
    {
        private static readonly List<PactCellSnapshot> Snapshots = new List<PactCellSnapshot>();
        /// <summary>
        /// Recorded exposes this subject only as an Observable, so subscribers can listen but not
        /// push values.
        /// </summary>
        private static readonly Subject<PactHistoryRecordedEntry> RecordedSubject = new Subject<PactHistoryRecordedEntry>();

        public static event Action<PactCellSnapshot> Added;

        /// <summary>
        /// 履歴全体の記録通知に購読する。
        /// </summary>
        public static Observable<PactHistoryRecordedEntry> Recorded => RecordedSubject;

        public static IReadOnlyList<PactCellSnapshot> GetSnapshots()
        {
            return Snapshots;
        }

        /// <summary>
        /// 取得経路メタデータと共に履歴を記録する。
        /// </summary>
        public static void Add(PactCellSnapshot snapshot, Pact.PactAcquisitionSource source)
        {
            // A null snapshot returns before the source is checked, so Add(null, null) does not
            // throw.
            if (snapshot == null) return;
            if (source == null) throw new ArgumentNullException(nameof(source));

            Snapshots.Add(snapshot);
            Added?.Invoke(snapshot);
            RecordedSubject.OnNext(new PactHistoryRecordedEntry(snapshot, source));
        }

        public static void Clear()
        {
            Snapshots.Clear();
        }
    }

    /// <summary>
    /// ゲーム内履歴レコーダーへ渡す、表示スナップショットと取得経路の組。
    /// </summary>
    public readonly struct PactHistoryRecordedEntry
    {
        public PactHistoryRecordedEntry(PactCellSnapshot snapshot,
            Pact.PactAcquisitionSource source)
        {
            Snapshot = snapshot;
            Source = source;
        }

        public PactCellSnapshot Snapshot { get; }
        public Pact.PactAcquisitionSource Source { get; }
    }
}
