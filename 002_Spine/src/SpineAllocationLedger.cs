/*
 * Charges the bytes one Spine graph retains against its own maximum and against a process-wide
 * total shared by every undisposed ledger. The constructor charges the initial bytes, TryReserve
 * and Reserve move this ledger's share as growth is reported, and Dispose returns the whole share
 * to the total.
 */
namespace Spine
{
	/// <summary>
	/// Hard global retained-byte ledger for one Spine graph.
	/// </summary>
	public sealed class SpineAllocationLedger : System.IDisposable
	{
		private static long total;
		private readonly long maximum, globalMaximum, reservedFloor, prepaidGrowthBytes;
		private long held, growthBytes;
		private bool disposed;

		/// <summary>Current sum of all undisposed Spine graph ledgers.</summary>
		public static long TotalReservedBytes { get { return System.Threading.Interlocked.Read(ref total); } }

		/// <param name="initialBytes">Structural bytes retained at construction.</param>
		/// <param name="maximumBytes">Maximum bytes this graph may retain.</param>
		/// <param name="globalMaximumBytes">Maximum undisposed bytes across every Spine graph.</param>
		/// <param name="prepaidGrowthBytes">Structural bytes already charged before construction.</param>
		public SpineAllocationLedger (long initialBytes, long maximumBytes,
			long globalMaximumBytes, long prepaidGrowthBytes = 0) {
			if (initialBytes < 0 || prepaidGrowthBytes < 0 || prepaidGrowthBytes > initialBytes)
				throw new System.ArgumentOutOfRangeException(nameof(prepaidGrowthBytes));
			maximum = maximumBytes;
			globalMaximum = globalMaximumBytes;
			reservedFloor = initialBytes;
			this.prepaidGrowthBytes = prepaidGrowthBytes;
			if (!TrySetHeld(initialBytes))
				throw new System.InvalidOperationException("Spine initial retained budget exceeded.");
		}

		private bool TrySetHeld (long nextHeld) {
			if (disposed || nextHeld < 0 || nextHeld > maximum) return false;
			long delta = nextHeld - held;
			while (true) {
				long global = System.Threading.Interlocked.Read(ref total);
				// Shrinking skips the global check, and writing it as global > globalMaximum -
				// delta keeps the sum from overflowing.
				if (delta > 0 && (delta > globalMaximum || global > globalMaximum - delta))
					return false;
				// Retries if another ledger changed total since the read.
				if (System.Threading.Interlocked.CompareExchange(ref total, global + delta, global) == global) {
					held = nextHeld;
					return true;
				}
			}
		}

		internal bool TryReserve (long bytes) {
			long nextGrowth = growthBytes + bytes;
			if (bytes > 0 && nextGrowth < growthBytes || bytes < 0 && nextGrowth > growthBytes)
				return false;
			// Growth up to prepaidGrowthBytes is already counted in initialBytes; e.g. initial
			// 100, prepaid 40, growth 50 gives held 110, and held never drops below initialBytes.
			long nextHeapGrowth = nextGrowth > prepaidGrowthBytes ? nextGrowth - prepaidGrowthBytes : 0;
			if (nextHeapGrowth > maximum - reservedFloor)
				return false;
			if (!TrySetHeld(reservedFloor + nextHeapGrowth)) return false;
			// Set only after total accepted the change, so a rejected reserve changes nothing.
			growthBytes = nextGrowth;
			return true;
		}

		internal void Reserve (long bytes) {
			if (!TryReserve(bytes))
				throw new System.InvalidOperationException("Spine retained allocation budget exceeded.");
		}
		public void Dispose () {
			if (disposed) return;
			disposed = true;
			// Later Dispose calls return early, and later TrySetHeld calls fail, once disposed is
			// set.
			System.Threading.Interlocked.Add(ref total, -held);
			held = 0;
		}
	}
}
