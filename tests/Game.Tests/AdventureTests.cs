// Test: the office episode catalogue (AdvEpisodeMaster data over the saved ADV progress) answering unlocks and the next meeting,
// and ADV playback refusing a scenario label that no scenario book holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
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
			// Each run points the persistent data path at its own new temp folder, so ADV progress
			// saved by other runs cannot change which episodes start unlocked.
			var dir = Path.Combine(Path.GetTempPath(), "adv-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH", dir);
			ZalraliaSaveDataAccessor.Initialize();
			// Progress is cleared and the Gehenna balance zeroed so the second episode begins
			// locked on both of its conditions.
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

			// Once the first episode is read, nothing is offered, because the second still needs
			// coins while the balance is 0.
			runtime.MarkRead(first);
			Assert.False(runtime.TryGetNextMeetingEpisode(Patron.Gehenna, out _));

			// A balance of exactly 30 is enough to unlock the second episode.
			ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 30);
			Assert.True(runtime.TryGetState(second, out secondState) && secondState.IsUnlocked);
			Assert.True(runtime.TryGetNextMeetingEpisode(Patron.Gehenna, out next));
			Assert.Equal(second, next.Definition.episodeId);
		}

		[Fact]
		public void PlaybackOfAnUnknownScenarioLabelFailsWithTheGamesOwnCheck()
		{
			EngineLoop.Reset();
			var go = new GameObject("Adv");
			go.SetActive(false);
			var controller = go.AddComponent<Adventure.Engine.ZalraliaAdvEngineController>();
			// advEngine is non-public, so reflection hands the controller its engine component.
			typeof(Adventure.Engine.ZalraliaAdvEngineController).GetField("advEngine", BindingFlags.Instance | BindingFlags.NonPublic)
				.SetValue(controller, go.AddComponent<Utage.AdvEngine>());
			using var context = OfficeAdvContext.CreateAdvContext();
			// The episode ID names a label that no scenario book holds, so playback has nothing to
			// load.
			var episode = new EpisodeDefinition(new EpisodeId(Patron.Gehenna, "no_such_episode"), Patron.Gehenna, 0, null, null);
			var errors = new List<string>();
			// Only Error-level log messages are collected, so the assert at the end sees the
			// game's own check and no other output.
			Application.LogCallback log = (message, _, type) => { if (type == LogType.Error) errors.Add(message); };
			Application.logMessageReceived += log;
			try
			{
				Assert.False(AdvEpisodePlaybackRunner.Play(controller, context, episode, go.AddComponent<OfficeAdvPresentation>(), CancellationToken.None));
			}
			finally
			{
				// Removing the handler in finally keeps it from collecting later log errors even
				// if Play throws.
				Application.logMessageReceived -= log;
			}
			// The label in the message is the patron and the episode name joined by an underscore,
			// and it must be the only error logged.
			Assert.Equal(new[] { "Gehenna_no_such_episode is not loaded or does not exist." }, errors);
		}
	}
}
