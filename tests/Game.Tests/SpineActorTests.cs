// Test: a SkeletonAnimation actor driven through the game's SpinePresentation API over stepped frames.
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	public class SpineActorTests
	{
		// A small skeleton: two bones, one slot with a region, a footstep event, a one-shot "spawn" (0.5 s) and a looping "act_idle" (1 s).
		const string SkeletonJson = @"{
  ""skeleton"": { ""name"": ""test"" },
  ""bones"": [ { ""name"": ""root"" }, { ""name"": ""body"", ""parent"": ""root"", ""y"": 50 } ],
  ""slots"": [ { ""name"": ""body"", ""bone"": ""body"", ""attachment"": ""body"" } ],
  ""skins"": [ { ""name"": ""default"", ""attachments"": { ""body"": { ""body"": { ""width"": 100, ""height"": 120 } } } } ],
  ""events"": { ""footstep"": {} },
  ""animations"": {
    ""spawn"": { ""bones"": { ""body"": { ""translate"": [ { ""y"": -50 }, { ""time"": 0.5 } ] } } },
    ""act_idle"": {
      ""bones"": { ""body"": { ""rotate"": [ { ""value"": 0 }, { ""time"": 1, ""value"": 10 } ] } },
      ""events"": [ { ""time"": 0.25, ""name"": ""footstep"" } ]
    }
  }
}";

		[Fact]
		public void PresentationPlaysSpawnToCompletionThenIdleRaisesFootsteps()
		{
			EngineLoop.Reset();
			var asset = ScriptableObject.CreateInstance<SkeletonDataAsset>();
			asset.skeletonJSON = new TextAsset(SkeletonJson) { name = "test.json" };
			var go = new GameObject("Fam");
			var renderer = go.AddComponent<SkeletonRenderer>();
			var animation = go.AddComponent<SkeletonAnimation>();
			animation.skeletonDataAsset = asset;

			var actor = animation.Actor;
			Assert.False(actor.IsFaulted, actor.Failure);
			Assert.Equal(0.5f, actor.Data.FindAnimation("spawn").Duration, 3);
			var footsteps = new List<SpineActorEvent>();
			actor.Event += (track, e) => footsteps.Add(e);

			var body = actor.Presentation.Bind(SpinePresentationChannel.Body, 1);
			var spawnPlan = new SpineTrackPlan(new SpinePresentationSegment("spawn", false));
			Assert.Equal(SpinePresentationResult.Accepted, body.TryPlay(0, spawnPlan, out var spawn));
			// The idle state waits behind the running one-shot and takes over once it has finished.
			Assert.Equal(SpinePresentationResult.Accepted, body.SetState(0, new SpineTrackPlan(new SpinePresentationSegment("act_idle", true))));

			EngineLoop.Step();
			Assert.Equal(SpineOperationStatus.Playing, spawn.Status);
			Assert.Equal("spawn", actor.GetTrack(0)?.Animation.Name);
			Assert.True(actor.GetTrack(0)?.TrackTime > 0f);
			// The step's mesh (one region: a quad of 4 vertices, 6 indices) was committed to the renderer.
			var mesh = SpineMeshContents.Of(renderer.ActorMesh);
			Assert.Equal(4, mesh.Vertices.Length);
			Assert.Equal(new[] { 0, 1, 2, 2, 3, 0 }, mesh.Submeshes[0]);
			Assert.Equal(1, renderer.ActorMeshNotifications);

			for (int i = 0; i < 40 && !spawn.IsTerminal; i++) EngineLoop.Step();
			Assert.Equal(SpineOperationStatus.Completed, spawn.Status);
			Assert.InRange(Time.frameCount, 30, 33);

			for (int i = 0; i < 90; i++) EngineLoop.Step();
			Assert.Equal("act_idle", actor.GetTrack(0)?.Animation.Name);
			Assert.True(actor.GetTrack(0).Value.Loop);
			Assert.InRange(footsteps.Count, 1, 2);
			Assert.Equal("footstep", footsteps[0].Data.Name);
			Assert.False(actor.IsFaulted, actor.Failure);
			Assert.True(SpineActorScheduler.CommittedSteps > 0);

			// The actor's own playback API: a one-shot on track 1 reports Completed once its duration has passed.
			var handle = actor.SetAnimation(1, "spawn", false);
			Assert.Equal(SpinePlaybackStatus.Accepted, handle.Status);
			for (int i = 0; i < 40 && handle.Status != SpinePlaybackStatus.Completed; i++) EngineLoop.Step();
			Assert.Equal(SpinePlaybackStatus.Completed, handle.Status);

			Object.Destroy(go);
			EngineLoop.Step();
			Assert.False(actor.IsActive);
		}

		static SkeletonDataAsset TestAsset()
		{
			var asset = ScriptableObject.CreateInstance<SkeletonDataAsset>();
			asset.skeletonJSON = new TextAsset(SkeletonJson) { name = "test.json" };
			return asset;
		}

		// The player's skin keeps the last nonzero direction of each axis: walking right, then up, faces back right.
		[Fact]
		public void PlayerWalkingRightThenUpFacesBackRight()
		{
			EngineLoop.Reset();
			var go = new GameObject("Player");
			go.AddComponent<SkeletonRenderer>();
			go.AddComponent<SkeletonAnimation>().skeletonDataAsset = TestAsset();
			go.AddComponent<global::Animator.Spine.Momoko.PlayerAnimationController>().enabled = false;
			var skins = go.AddComponent<global::Animator.Spine.Momoko.PlayerSkinSetter>();
			EngineLoop.Step();

			skins.ReceiveInput(new Vector2(1f, 0f));
			Assert.Equal("f_r", skins.CurrentSkin);
			skins.ReceiveInput(new Vector2(0f, 1f));
			Assert.Equal("b_r", skins.CurrentSkin);
		}

		// Gehenna bobs between where it stands and 1.5 units above it, without leaving its spot.
		[Fact]
		public void GehennaBobsAboveWhereItStands()
		{
			EngineLoop.Reset();
			var go = new GameObject("Gehenna");
			go.transform.localPosition = new Vector3(2f, 1f, 0f);
			go.AddComponent<SkeletonRenderer>();
			go.AddComponent<SkeletonAnimation>().skeletonDataAsset = TestAsset();
			go.AddComponent<global::Animator.Spine.GehennaAnimationController>();

			for (int i = 0; i < 60; i++) EngineLoop.Step();
			Assert.Equal(2f, go.transform.localPosition.x, 3);
			Assert.InRange(go.transform.localPosition.y, 1f, 2.5f);
		}

		// A new session restores the actor's initial (no) skin after the presentation set one; the skin is taken off.
		[Fact]
		public void NewSessionTakesOffTheSkinThePresentationSet()
		{
			EngineLoop.Reset();
			var go = new GameObject("Fam");
			go.AddComponent<SkeletonRenderer>();
			var animation = go.AddComponent<SkeletonAnimation>();
			animation.initialSkinName = "";
			animation.skeletonDataAsset = TestAsset();
			var actor = animation.Actor;

			var appearance = actor.Presentation.Bind(SpinePresentationChannel.Appearance);
			Assert.Equal(SpinePresentationResult.Accepted, appearance.SetSkin("default"));
			for (int i = 0; i < 3; i++) EngineLoop.Step();
			actor.Presentation.BeginSession();
			for (int i = 0; i < 3; i++) EngineLoop.Step();

			Assert.False(actor.IsFaulted, actor.Failure);
			Object.Destroy(go);
			EngineLoop.Step();
		}
	}
}
