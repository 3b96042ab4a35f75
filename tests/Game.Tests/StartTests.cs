using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BaseSystem;
using Scene.Initializer;
using Steamworks;
using Utility.SaveData;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	public class StartTests
	{
		private static string FreshPersistentFolder()
		{
			EngineLoop.Reset();
			GameErrorHandlerHooks.Remove();
			var dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH", dir);
			return dir;
		}

		[Fact]
		public void StartEndsAtTheSteamOwnershipGuardAndQuits()
		{
			FreshPersistentFolder();
			GameStart.Program.Run(600);
			GameErrorHandlerHooks.Remove();
			Assert.True(EngineLoop.HasQuit);
			Assert.Equal(0, EngineLoop.ExitCode);
			Assert.False(SteamLaunchGuard.IsSteamInitialized);
			Assert.Null(UnityEngine.Object.FindFirstObjectByType<OnBootLoader>());
		}

		[Fact]
		public void OwnedAppBootsToSaveInitializationAndTheStartupInitializer()
		{
			FreshPersistentFolder();
			SteamStandIn.SetOwnedForTests(true);
			try
			{
				GameStart.Program.Run(3);
				Assert.False(EngineLoop.HasQuit);
				Assert.True(SteamLaunchGuard.IsSteamInitialized);
				Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<OnBootLoader>());
				// The save files were loaded (or created) under the storage root, which resolves once a process.
				Assert.False(ZalraliaSaveDataAccessor.GetIsTutorialEnd());
				Assert.True(Directory.Exists(Path.Combine(ApplicationStorageContext.PersistentDataRoot, "SaveData")));
			}
			finally
			{
				// Quitting shuts Steam down as the game does on exit, so no later test sees it initialized.
				Application.Quit();
				GameErrorHandlerHooks.Remove();
			}
		}
	}

	/// <summary>
	/// The game's error handler (ObbeVo.GlobalErrorHandler, a boot hook) stays subscribed for the whole process once a
	/// test ran the boot hooks; an error logged by a later test would then send that test's scene back to the title.
	/// </summary>
	internal static class GameErrorHandlerHooks
	{
		public static void Remove()
		{
			var type = typeof(ObbeVo.GlobalErrorHandler);
			var flags = BindingFlags.Static | BindingFlags.NonPublic;
			Application.logMessageReceived -= (Application.LogCallback)Delegate.CreateDelegate(
				typeof(Application.LogCallback), type.GetMethod("OnLogMessageReceived", flags));
			AppDomain.CurrentDomain.UnhandledException -= (UnhandledExceptionEventHandler)Delegate.CreateDelegate(
				typeof(UnhandledExceptionEventHandler), type.GetMethod("OnUnhandledException", flags));
			TaskScheduler.UnobservedTaskException -= (EventHandler<UnobservedTaskExceptionEventArgs>)Delegate.CreateDelegate(
				typeof(EventHandler<UnobservedTaskExceptionEventArgs>), type.GetMethod("OnUnobservedTaskException", flags));
		}
	}
}
