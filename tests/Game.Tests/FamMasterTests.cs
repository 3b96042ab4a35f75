// Test: a row of the fam master table reaches the fam's summon item, addresses and runtime parameters.
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Xunit;

namespace Game.Tests
{
	public class FamMasterTests
	{
		[Fact]
		public void FamMasterRowFeedsSummonItemAndRuntimeParams()
		{
			new FamMaster();
			var conveyor2 = FamMaster.Instance.ParamsOnBoot[FamType.Conveyor2];
			Assert.Equal("Summon-Conveyor2", conveyor2.SummonItemID);
			Assert.Equal("Assets/Prefab/Fams/Conveyor2.prefab", conveyor2.PrefabAddress);
			Assert.Equal("Assets/Prefab/Fams/Conveyor2Preview.prefab", conveyor2.PreviewAddress);

			var manager = new FamParamInstanceCreator().CreateInstance();
			Assert.True(manager.TryGetParam(FamType.Conveyor2, FamParamName.WorkSpeed, out var speed));
			Assert.Equal(4f, speed.GetCurrentValue());
			Assert.True(manager.TryGetParam(FamType.Conveyor2, FamParamName.CellCapacity, out var capacity));
			Assert.Equal(4f, capacity.GetCurrentValue());
		}
	}
}
