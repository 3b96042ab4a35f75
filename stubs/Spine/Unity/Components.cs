// Stand-in for the Spine runtime (spine-unity): SkeletonAnimation/SkeletonRenderer components, update modes, inspector attributes and WaitForSpineAnimation.
using System;
using System.Collections;
using UnityEngine;

namespace Spine.Unity
{
	/// <summary>How much of the skeleton is updated each frame; each mode includes the work of those before it.</summary>
	public enum UpdateMode
	{
		Nothing = 0,
		OnlyAnimationStatus = 1,
		/// <summary>Lowest mode that advances animation (same value as OnlyAnimationStatus).</summary>
		OnlyAnimation = OnlyAnimationStatus,
		OnlyEventTimelines = 4,
		EverythingExceptMesh = 5,
		FullUpdate = 6,
	}

	public enum UpdateTiming { ManualUpdate = 0, InUpdate = 1, InFixedUpdate = 2 }

	public enum SettingsTriState { Disable = 0, UseGlobalSetting = 2 }

	[AttributeUsage(AttributeTargets.Field)]
	public partial class SpineAnimation : PropertyAttribute
	{
		public string startsWith, dataField;
		public bool includeNone;
		/// <summary>
		/// fallbackToTextField is dropped here. In spine-unity it is stored on the attribute for
		/// the inspector drawer.
		/// </summary>
		public SpineAnimation (string startsWith = "", string dataField = "", bool includeNone = true, bool fallbackToTextField = false) {
			this.startsWith = startsWith; this.dataField = dataField; this.includeNone = includeNone;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public partial class SpineSkin : PropertyAttribute
	{
		public string startsWith, dataField;
		public bool includeNone;
		/// <summary>
		/// fallbackToTextField and defaultAsEmptyString are dropped here. In spine-unity both are
		/// kept on the attribute for the inspector drawer.
		/// </summary>
		public SpineSkin (string startsWith = "", string dataField = "", bool includeNone = true, bool fallbackToTextField = false, bool defaultAsEmptyString = false) {
			this.startsWith = startsWith; this.dataField = dataField; this.includeNone = includeNone;
		}
	}

	public partial class SkeletonRenderer : MonoBehaviour
	{
		[SerializeField] UpdateMode updateMode = UpdateMode.FullUpdate;
		[SerializeField] MeshGenerator.Settings meshSettings = MeshGenerator.Settings.Default;
		public bool clearStateOnDisable;
		public UpdateMode UpdateMode { get => updateMode; set => updateMode = value; }
		public bool Freeze { get; set; }
		public MeshGenerator.Settings MeshSettings { get => meshSettings; set => meshSettings = value; }
		public SettingsTriState ThreadedMeshGeneration { get; set; } = SettingsTriState.UseGlobalSetting;
	}

	public abstract partial class SkeletonAnimationBase : MonoBehaviour
	{
		public SkeletonDataAsset skeletonDataAsset;
		public string initialSkinName = "default";
		[SerializeField] protected string animationName;
		public bool loop;
		public float timeScale = 1;
		public bool unscaledTime;
		[SerializeField] UpdateTiming updateTiming = UpdateTiming.InUpdate;
		SkeletonRenderer skeletonRenderer;
		Skeleton skeleton;

		public SkeletonDataAsset SkeletonDataAsset => skeletonDataAsset;
		/// <summary>The renderer component on the same GameObject.</summary>
		public SkeletonRenderer Renderer => skeletonRenderer ? skeletonRenderer : skeletonRenderer = GetComponent<SkeletonRenderer>();
		public string AnimationName => animationName;
		public UpdateTiming UpdateTiming { get => updateTiming; set => updateTiming = value; }
		public SettingsTriState ThreadedAnimation { get; set; } = SettingsTriState.UseGlobalSetting;

		/// <summary>The skeleton built from the data asset, in its setup pose with the initial skin (null without an asset).</summary>
		public Skeleton Skeleton {
			get {
				if (skeleton != null || skeletonDataAsset == null) return skeleton;
				var s = new Skeleton(skeletonDataAsset.GetSkeletonData());
				if (!string.IsNullOrEmpty(initialSkinName) && s.Data.FindSkin(initialSkinName) != null) s.SetSkin(initialSkinName);
				s.SetupPose(); s.UpdateWorldTransform(Physics.Pose);
				return skeleton = s;
			}
		}
	}

	public partial class SkeletonAnimation : SkeletonAnimationBase
	{
	}

	/// <summary>Coroutine wait that resumes when one of the chosen notifications of a TrackEntry fires.</summary>
	public partial class WaitForSpineAnimation : IEnumerator
	{
		[Flags]
		public enum AnimationEventTypes { Start = 1, Interrupt = 2, End = 4, Dispose = 8, Complete = 16 }

		bool fired;

		public WaitForSpineAnimation (TrackEntry trackEntry, AnimationEventTypes eventsToWaitFor) { SafeSubscribe(trackEntry, eventsToWaitFor); }

		protected void SafeSubscribe (TrackEntry trackEntry, AnimationEventTypes eventsToWaitFor) {
			if (trackEntry == null) {
				Debug.LogWarning("WaitForSpineAnimation: TrackEntry is null; not waiting.");
				fired = true;
				return;
			}
			fired = false;
			if ((eventsToWaitFor & AnimationEventTypes.Start) != 0) trackEntry.Start += Fire;
			if ((eventsToWaitFor & AnimationEventTypes.Interrupt) != 0) trackEntry.Interrupt += Fire;
			if ((eventsToWaitFor & AnimationEventTypes.End) != 0) trackEntry.End += Fire;
			if ((eventsToWaitFor & AnimationEventTypes.Dispose) != 0) trackEntry.Dispose += Fire;
			if ((eventsToWaitFor & AnimationEventTypes.Complete) != 0) trackEntry.Complete += Fire;
		}

		void Fire (TrackEntry entry) { fired = true; }

		bool IEnumerator.MoveNext () {
			if (!fired) return true;
			fired = false;
			return false;
		}
		void IEnumerator.Reset () { fired = false; }
		object IEnumerator.Current => null;
	}
}
