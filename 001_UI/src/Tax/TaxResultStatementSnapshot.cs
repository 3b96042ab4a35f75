/*
 * Holds the per-slot description values shown after tax results are calculated. CaptureSchedule
 * stores three projected effect snapshots, but for any effect ID already marked executed in the
 * current store it keeps that executed snapshot. CaptureExecution then replaces a slot with the
 * snapshot taken when its effect actually ran, provided the IDs match. TaxResultStatementPresenter
 * opens the result overlay through a registered window and root, and only while the store holds
 * three slots.
 */
namespace Tax
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>세금 효과 툴팁/카드에 넘겨지는 치환용 결과 스냅샷.</summary>
    public readonly struct TaxEffectResultSnapshot
    {
        /// <summary>
        /// Copied in the constructor; still null for a default-constructed struct, which
        /// DescriptionValues maps to an empty list.
        /// </summary>
        private readonly KeyValuePair<string, string>[] _descriptionValues;

        public TaxEffectResultSnapshot(
            string effectID,
            IEnumerable<KeyValuePair<string, string>> descriptionValues)
        {
            this.EffectID = effectID;
            this._descriptionValues = descriptionValues?.ToArray() ?? Array.Empty<KeyValuePair<string, string>>();
        }

        public string EffectID { get; }

        /// <summary>
        /// A default struct has a null EffectID and is therefore invalid.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(this.EffectID);

        internal IReadOnlyList<KeyValuePair<string, string>> DescriptionValues
            => this._descriptionValues ?? Array.Empty<KeyValuePair<string, string>>();

        /// <summary>
        /// Linear ordinal search: when a placeholder repeats the first pair wins, and a miss yields
        /// an empty string.
        /// </summary>
        public bool TryGetDescriptionValue(string placeholder, out string value)
        {
            foreach (var item in this.DescriptionValues)
            {
                if (string.Equals(item.Key, placeholder, StringComparison.Ordinal))
                {
                    value = item.Value;
                    return true;
                }
            }

            value = string.Empty;
            return false;
        }
    }

    /// <summary>한 슬롯(0~2)의 결과 명세 스냅샷.</summary>
    public readonly struct TaxResultSlotSnapshot
    {
        public TaxResultSlotSnapshot(TaxEffectResultSnapshot effectSnapshot, bool wasExecuted)
        {
            this.EffectSnapshot = effectSnapshot;
            this.WasExecuted = wasExecuted;
        }

        public TaxEffectResultSnapshot EffectSnapshot { get; }

        public string EffectID => this.EffectSnapshot.EffectID;

        public bool WasExecuted { get; }
    }

    /// <summary>
    /// 3개 슬롯의 결과 명세를 보관하고, 명세 오버레이에 보낼 슬롯 구성을 만든다.
    /// </summary>
    public static class TaxResultStatementStore
    {
        /// <summary>
        /// Either empty or exactly three slots, shared across the process as static state.
        /// </summary>
        private static TaxResultSlotSnapshot[] _slots = Array.Empty<TaxResultSlotSnapshot>();

        public static bool HasSnapshot => _slots.Length == 3;

        /// <summary>결과 계산 직후 3개 효과의 배치 설명 스냅샷을 보관한다.</summary>
        public static void CaptureSchedule(IReadOnlyList<TaxEffectResultSnapshot> snapshots)
        {
            if (snapshots == null ||
                snapshots.Count != 3 ||
                snapshots.Any(snapshot => !snapshot.IsValid))
            {
                Clear();
                return;
            }

            var slots = new TaxResultSlotSnapshot[snapshots.Count];
            for (var i = 0; i < snapshots.Count; i++)
            {
                var projected = snapshots[i];
                // Lookups still see the previous set, since _slots is replaced only after the
                // loop; for example, an effect that ran in slot 1 and now sits in slot 2 keeps its
                // executed snapshot there.
                slots[i] = TryGetExecutedSnapshot(projected.EffectID, out var executedSnapshot)
                    ? executedSnapshot
                    : new TaxResultSlotSnapshot(projected, wasExecuted: false);
            }

            _slots = slots;
        }

        /// <summary>실제 실행된 효과만 실행 시점의 스냅샷으로 갱신한다.</summary>
        public static bool CaptureExecution(int slotIndex, TaxEffectResultSnapshot snapshot)
        {
            // Accepted only when three slots exist, the index is valid and the effect ID matches
            // the scheduled one, so an execution for a moved or replaced effect is ignored.
            if (!HasSnapshot ||
                !TaxSlotConstants.IsValidSlotIndex(slotIndex) ||
                !snapshot.IsValid ||
                !string.Equals(_slots[slotIndex].EffectID, snapshot.EffectID, StringComparison.Ordinal))
            {
                return false;
            }

            _slots[slotIndex] = new TaxResultSlotSnapshot(snapshot, wasExecuted: true);
            return true;
        }

        /// <summary>
        /// Returns a copy so callers cannot alter the stored array.
        /// </summary>
        public static TaxResultSlotSnapshot[] GetSnapshot() => _slots.ToArray();

        public static void Clear() => _slots = Array.Empty<TaxResultSlotSnapshot>();

        private static bool TryGetExecutedSnapshot(
            string effectID,
            out TaxResultSlotSnapshot executedSnapshot)
        {
            foreach (var candidate in _slots)
            {
                if (candidate.WasExecuted &&
                    string.Equals(candidate.EffectID, effectID, StringComparison.Ordinal))
                {
                    executedSnapshot = candidate;
                    return true;
                }
            }

            executedSnapshot = default;
            return false;
        }
    }

    /// <summary>결과 명세 오버레이를 띄우는 정적 사이드카.</summary>
    public static class TaxResultStatementPresenter
    {
        /// <summary>
        /// Set by Initialize and cleared by Clear; TryOpen's Unity null checks also treat a
        /// destroyed window or root as absent.
        /// </summary>
        private static TaxWindowController _window;
        private static UnityEngine.Transform _resultUIRoot;

        public static void Initialize(TaxWindowController window, UnityEngine.Transform resultUIRoot)
        {
            _window = window;
            _resultUIRoot = resultUIRoot;
        }

        /// <summary>
        /// 창과 루트가 등록되어 있고 스냅샷이 있을 때만 결과 명세 오버레이를 띄운다.
        /// </summary>
        public static bool TryOpen(Action onClosed)
        {
            if (!_window || !_resultUIRoot || !TaxResultStatementStore.HasSnapshot)
                return false;

            _window.OpenResultOverlay(_resultUIRoot, onClosed);
            return true;
        }

        public static void Clear()
        {
            _window = null;
            _resultUIRoot = null;
        }
    }
}
