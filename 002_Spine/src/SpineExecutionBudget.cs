/*
 * Sets per-thread limits on element counts and new bytes for Spine work, optionally also charging
 * a graph's allocation ledger. Constructing a budget pushes a new limit state for the current
 * thread, and Dispose restores the one it replaced, so scopes nest and must end in reverse order
 * on the thread that began them. The static checks read the current state; with no scope active
 * they enforce only non-negative counts and the int range.
 */
namespace Spine
{
	public readonly struct SpineExecutionBudget : System.IDisposable
	{
		private struct State
		{
			internal bool Enabled;
			internal int MaximumElements;
			internal long RemainingBytes;
			internal SpineAllocationLedger Ledger;
		}

		[System.ThreadStatic]
		private static State current;
		private readonly State previous;

		/// <summary>Conservative per-element byte estimate for a type.</summary>
		public static int ElementSize<T>() { return ElementSizeCache<T>.Value; }

		private static class ElementSizeCache<T>
		{
			private static int Compute () {
				// Reference types count one pointer per element; value types that Marshal cannot
				// size fall back to 128 bytes.
				if (!typeof(T).IsValueType) return System.IntPtr.Size;
				try {
					return System.Math.Max(1, System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)));
				} catch (System.ArgumentException) {
					return 128;
				}
			}
			internal static readonly int Value = Compute();
		}

		public SpineExecutionBudget (int maximumElements, long maximumNewBytes,
			SpineAllocationLedger ledger = null) {
			previous = current;
			current = new State {
				Enabled = true, MaximumElements = maximumElements,
				RemainingBytes = maximumNewBytes, Ledger = ledger
			};
		}

		/// <summary>Pre-check before a large allocation.</summary>
		public static bool CanAllocateCount (long count) {
			return count >= 0 && count <= int.MaxValue && (!current.Enabled || count <= current.MaximumElements);
		}

		/// <summary>Reject a legal absolute index before it can drive list, array or string growth.</summary>
		public static void CheckCount (int count) {
			if (count < 0 || (current.Enabled && count > current.MaximumElements))
				throw new System.InvalidOperationException("Spine execution element budget exceeded.");
		}

		public static void CheckAllocation (int count, int estimatedElementBytes = 32, int previousCount = 0) {
			CheckCount(count);
			if (!current.Enabled) return;
			// The budget is charged the full new size, but the ledger only the change from
			// previousCount, which is negative when shrinking; e.g. going from 10 to 15 eight-byte
			// elements charges 120 here and reserves 40.
			long bytes = (long)count * estimatedElementBytes;
			if (bytes > current.RemainingBytes)
				throw new System.InvalidOperationException("Spine execution allocation budget exceeded.");
			if (current.Ledger != null)
				current.Ledger.Reserve((long)(count - previousCount) * estimatedElementBytes);
			current.RemainingBytes -= bytes;
		}

		public static bool TryCheckAllocationBytes (long bytes) {
			if (bytes < 0) return false;
			if (!current.Enabled) return true;
			if (bytes > current.RemainingBytes ||
				(current.Ledger != null && !current.Ledger.TryReserve(bytes)))
				return false;
			current.RemainingBytes -= bytes;
			return true;
		}

		/// <summary>Bytes a list needs to grow to the given capacity.</summary>
		public static long ListReservationBytes<T> (System.Collections.Generic.List<T> list, int capacity) {
			if (capacity <= list.Capacity) return 0;
			// Only the added capacity is counted, plus a flat 32 for a list's first allocation;
			// e.g. a List<long> going from 0 to 4 costs 64.
			return (long)(capacity - list.Capacity) * ElementSize<T>() + (list.Capacity == 0 ? 32 : 0);
		}

		public static void EnsureListCapacity<T> (System.Collections.Generic.List<T> list, int capacity) {
			if (capacity <= list.Capacity) return;
			// Grows like doubling: a request for 1 from capacity 0 gives 4, and a request for 11
			// from 10 gives 20, capped at int.MaxValue.
			capacity = System.Math.Max(capacity, list.Capacity == 0 ? 4 :
				(int)System.Math.Min(int.MaxValue, list.Capacity * 2L));
			CheckCount(capacity);
			if (!TryCheckAllocationBytes(ListReservationBytes(list, capacity)))
				throw new System.InvalidOperationException("Spine retained list budget exceeded.");
			list.Capacity = capacity;
		}

		/// <summary>Account for the bytes of a resized array.</summary>
		public static void Resize<T> (ref T[] array, int count) {
			if (array != null && array.Length == count) return;
			CheckAllocation(count, ElementSize<T>(), array == null ? 0 : array.Length);
			System.Array.Resize(ref array, count);
		}

		public void Dispose () { current = previous; }
	}
}
