/*
 * Checks that every ledger's bytes count toward one static total, bounded by the ledger's own
 * maximum and a shared global one, and that disposing gives them back; the static total is why
 * parallel tests are turned off.
 */
using System;
using Spine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
	public class SpineAllocationLedgerTests
	{
		[Fact]
		public void ReservationsRespectGraphAndGlobalMaximumAndDisposeGivesBytesBack()
		{
			long before = SpineAllocationLedger.TotalReservedBytes;
			// With the global cap 1500 above the current total, the test's own numbers decide
			// every limit.
			long global = before + 1500;
			using (var first = new SpineAllocationLedger(1000, 1200, global))
			{
				Assert.Equal(before + 1000, SpineAllocationLedger.TotalReservedBytes);
				Assert.True(first.TryReserve(200));
				Assert.False(first.TryReserve(1));               // past this graph's maximum
				var second = new SpineAllocationLedger(200, 1000, global);
				Assert.False(second.TryReserve(200));            // past the shared global maximum
				// Second's 200 plus 100 brings the total to exactly the global cap.
				Assert.True(second.TryReserve(100));
				second.Dispose();
				Assert.Equal(before + 1200, SpineAllocationLedger.TotalReservedBytes);
				Assert.False(second.TryReserve(1));              // disposed
				// Another 400 would reach before+1600, past the cap, so construction throws.
				Assert.Throws<InvalidOperationException>(() => new SpineAllocationLedger(400, 1000, global));
			}
			Assert.Equal(before, SpineAllocationLedger.TotalReservedBytes);
		}
	}
}
