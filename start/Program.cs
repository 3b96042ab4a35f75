// The start: does the engine's part of starting the game and no more. It calls the game's
// [RuntimeInitializeOnLoadMethod] hooks in Unity's phase order, then steps the engine stand-in's
// frame loop until Application.Quit or a frame limit. The game's log goes to the console.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GameStart
{
	public static class Program
	{
		public static readonly RuntimeInitializeLoadType[] PhaseOrder =
		{
			RuntimeInitializeLoadType.SubsystemRegistration,
			RuntimeInitializeLoadType.AfterAssembliesLoaded,
			RuntimeInitializeLoadType.BeforeSplashScreen,
			RuntimeInitializeLoadType.BeforeSceneLoad,
			RuntimeInitializeLoadType.AfterSceneLoad,
		};

		public static int Main(string[] args)
		{
			int frames = 600;
			for (int i = 0; i + 1 < args.Length; i++)
				if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
			int steps = Run(frames);
			Console.WriteLine(EngineLoop.HasQuit
				? $"[start] the game quit after {steps} frame(s) with exit code {EngineLoop.ExitCode}"
				: $"[start] frame limit of {frames} reached; the game is still running");
			return EngineLoop.HasQuit ? EngineLoop.ExitCode : 0;
		}

		/// <summary>Runs the hooks by phase, then steps frames until quit or the limit; returns the frames stepped.</summary>
		public static int Run(int maxFrames)
		{
			var hooks = typeof(Spine.SpineAllocationLedger).Assembly.GetTypes()
				.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				.Select(m => (Method: m, Attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
				.Where(h => h.Attribute != null)
				.ToList();
			foreach (var phase in PhaseOrder)
				foreach (var hook in hooks.Where(h => h.Attribute.loadType == phase))
				{
					bool quitBefore = EngineLoop.HasQuit;
					Console.WriteLine($"[start] {phase}: {hook.Method.DeclaringType.FullName}.{hook.Method.Name}");
					// The engine logs a hook's exception and goes on with the next one.
					try { hook.Method.Invoke(null, null); }
					catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
					if (EngineLoop.HasQuit && !quitBefore)
						Console.WriteLine($"[start] the game called Application.Quit({EngineLoop.ExitCode}) in {hook.Method.DeclaringType.Name}.{hook.Method.Name}");
				}
			int steps = 0;
			while (!EngineLoop.HasQuit && steps < maxFrames)
			{
				EngineLoop.Step();
				steps++;
			}
			return steps;
		}
	}
}
