// The game's own additions to spine-unity's SkeletonAnimation: the actor that owns its pose and presentation, and the actor's frame hooks.
using UnityEngine;

namespace Spine.Unity
{
	public partial class SkeletonAnimation
	{
		public delegate void DeltaTimeOverrideDelegate (SkeletonAnimation animation, ref float deltaTime);

		SpineActor actor;

		/// <summary>Adjusts the frame delta before the component's time scale is applied.</summary>
		public DeltaTimeOverrideDelegate DeltaTimeOverride;

		/// <summary>The actor driving this component, created on first use (a failed setup yields a faulted actor).</summary>
		public SpineActor Actor => actor ??= new SpineActor(this, Renderer);

		/// <summary>Only the plain component is supported; a subclass may override update callbacks and needs an actor adapter.</summary>
		public bool SupportsActorExecution => GetType() == typeof(SkeletonAnimation);

		void OnEnable () { actor?.SetActive(true); }
		void OnDisable () { actor?.SetActive(false); }
		void OnDestroy () { actor?.Retire(); }
	}
}
