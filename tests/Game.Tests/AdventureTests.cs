// Test: the office episode catalogue (AdvEpisodeMaster data over the saved ADV progress) answering unlocks and the next meeting.
using System;
using System.IO;
using Adventure;
using Adventure.EpisodeManagement;
using BaseSystem;
using UnityEngine;
using Utility.SaveData;
using Xunit;

namespace Game.Tests
{
	public class AdventureTests
	{
		[Fact]
		public void GehennaChainUnlocksByReadAndCurrencyAndOffersTheNextEpisode()
		{
			EngineLoop.Reset();
			var dir = Path.Combine(Path.GetTempPath(), "adv-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH", dir);
			ZalraliaSaveDataAccessor.Initialize();
			ZalraliaSaveDataAccessor.ResetAdvEpisodeProgress();
			ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 0);

			using var context = OfficeAdvContext.CreateAdvContext();
			var runtime = context.RuntimeService;
			var first = new EpisodeId(Patron.Gehenna, "001");
			var second = new EpisodeId(Patron.Gehenna, "the_fool");

			// Fresh progress: the first episode is open and offered; the second waits for it and 30 coins.
			Assert.True(runtime.TryGetState(first, out var firstState) && firstState.IsUnlocked);
			Assert.True(runtime.TryGetState(second, out var secondState) && !secondState.IsUnlocked);
			Assert.True(runtime.TryGetNextMeetingEpisode(Patron.Gehenna, out var next));
			Assert.Equal(first, next.Definition.episodeId);

			runtime.MarkRead(first);
			Assert.False(runtime.TryGetNextMeetingEpisode(Patron.Gehenna, out _));

			ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 30);
			Assert.True(runtime.TryGetState(second, out secondState) && secondState.IsUnlocked);
			Assert.True(runtime.TryGetNextMeetingEpisode(Patron.Gehenna, out next));
			Assert.Equal(second, next.Definition.episodeId);
		}
	}
}
