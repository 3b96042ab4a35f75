// Test: pact master tables loaded from content files, and the ignored-pact bonus rolled and granted after an execution.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BaseSystem;
using Pact.MasterData;
using Pact.PactIgnoredBonus;
using Pact.Pacts;
using UnityEngine;
using Utility.SaveData;
using Xunit;

namespace Game.Tests
{
	public class PactTests
	{
		[Fact]
		public void PactMasterLoadsThreeTablesAndAnswersAPoolsPactIDs()
		{
			EngineLoop.Reset();
			var content = Path.Combine(Path.GetTempPath(), "pact-content-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(content);
			File.WriteAllText(Path.Combine(content, "PactProperty.csv"),
				"PactID,nameKey,flavourKey,reusable,patron,spriteAddress,rarity,Skip\n" +
				"PactA,PactA_name,PactA_flavour,false,Gehenna,pact_a,Common,\n" +
				"PactB,PactB_name,PactB_flavour,true,Lucifer,pact_b,Rare,\n" +
				"PactC,PactC_name,PactC_flavour,false,Satan,pact_c,Epic,x\n");
			File.WriteAllText(Path.Combine(content, "PactPoolContents.csv"),
				"PoolID,PactID,RequiredPerkID\nStarter,PactB,\nStarter,PactA,\n");
			File.WriteAllText(Path.Combine(content, "PactPoolSetting.csv"),
				"ID,EnableRoll,ChoiceCount,IsRefillAfterPick,ExecuteType,ExecuteArg\nStarter,false,2,true,TakeN,2\n");
			var previousContent = Environment.GetEnvironmentVariable("GAME_CONTENT_PATH");
			Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", content);
			// The master and the loader's address cache hold for the process: this test loads its own tables
			// and puts both back afterwards.
			var initialized = typeof(PactMaster).GetField("_isInitialized", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
			var repository = typeof(PactMaster).GetField("_repository", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
			var before = (initialized.GetValue(null), repository.GetValue(null));
			initialized.SetValue(null, false);
			AddressableSystems.AddressablesLoader.ClearCache();
			try
			{
				var load = PactMaster.InitializeAsync(CancellationToken.None);
				for (var i = 0; i < 100 && load.Status == Cysharp.Threading.Tasks.UniTaskStatus.Pending; i++) EngineLoop.Step();
				Assert.Equal(Cysharp.Threading.Tasks.UniTaskStatus.Succeeded, load.Status);

				Assert.True(PactMaster.IsInitialized);
				Assert.Equal(new[] { "PactB", "PactA" }, PactMaster.GetPactIDs("Starter").ToArray());
				Assert.Empty(PactMaster.GetPactIDs("Unknown"));
				Assert.True(PactMaster.TryGetPoolSetting("Starter", out var setting) && setting.ExecuteArg == 2);
				Assert.True(PactMaster.TryGetProperty("PactB", out var property) && property.Reusable && property.Rarity == Rarity.Rare);
				// The row marked x in Skip is dropped.
				Assert.False(PactMaster.TryGetProperty("PactC", out _));
			}
			finally
			{
				Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", previousContent);
				initialized.SetValue(null, before.Item1);
				repository.SetValue(null, before.Item2);
				AddressableSystems.AddressablesLoader.ClearCache();
			}
		}

		[Fact]
		public void IgnoredSlotCollectsAWorkerBonusThatIsGrantedWhenItsPactIsExecuted()
		{
			EngineLoop.Reset();
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH",
				Path.Combine(Path.GetTempPath(), "pact-bonus-" + Guid.NewGuid().ToString("N")));
			ZalraliaSaveDataAccessor.Initialize();
			// The worker bonus perk unlocks with 500 Lucifer coins and a Takeover clear.
			ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Lucifer, 500);
			ZalraliaSaveDataAccessor.AddClearedNormalGameDifficulty(GameState.Difficulty.Takeover);
			var hand = new Pact.PactBase[] { new SkipChoosePact(), new SkipChoosePact() };
			var manager = new PactIgnoredBonusManager(() => hand.Length, index => hand[index]);
			UnityEngine.Random.InitState(11);

			// Slot 0 is executed again and again, so slot 1 is the one passed over each time.
			for (var i = 0; i < 100 && manager.GetRewards(1).Count == 0; i++) manager.RollBonusesAfterPactExecuted(0);
			Assert.Empty(manager.GetRewards(0));
			var reward = Assert.Single(manager.GetRewards(1));
			Assert.Equal(PactIgnoredBonusType.Worker, reward.Type);

			// Executing the passed-over pact hands its stacked bonus out and empties the slot.
			var result = Assert.Single(manager.GrantAndClear(1));
			Assert.Equal(PactIgnoredBonusType.Worker, result.BonusType);
			Assert.Equal("Item", result.RewardKind);
			Assert.Equal("Summon-Worker", result.RewardID);
			Assert.Equal(reward.ValueCount.Count, result.OfferedCount);
			Assert.Empty(manager.GetRewards(1));
			Assert.Empty(manager.GrantAndClear(1));
		}
	}
}
