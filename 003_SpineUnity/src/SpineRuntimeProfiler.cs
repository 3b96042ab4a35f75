/*
 * Declares the profiler markers shared by the Spine runtime as static readonly fields, so each
 * marker is created once and reused. A ProfilerMarker times a section between Begin and End, or
 * within the scope returned by Auto.
 */
using Unity.Profiling;

namespace Spine.Unity
{
    public static class SpineRuntimeProfiler
    {
        /// <summary>
        /// The string given to each marker is the name shown in Unity's Profiler, so renaming one
        /// changes what captures and any filters on that name will find.
        /// </summary>
        public static readonly ProfilerMarker Instructions = new("ZALRALIA.Spine.Instructions");
        public static readonly ProfilerMarker MeshValidation = new("ZALRALIA.Spine.MeshValidation");
        public static readonly ProfilerMarker Snapshots = new("ZALRALIA.Spine.Snapshots");
        public static readonly ProfilerMarker Handoff = new("ZALRALIA.Spine.Handoff");
        public static readonly ProfilerMarker Publication = new("ZALRALIA.Spine.Publication");
        public static readonly ProfilerMarker Prepare = new("ZALRALIA.Spine.Prepare");
        public static readonly ProfilerMarker Animation = new("ZALRALIA.Spine.Animation");
        public static readonly ProfilerMarker Apply = new("ZALRALIA.Spine.Apply");
        public static readonly ProfilerMarker WorldTransform = new("ZALRALIA.Spine.WorldTransform");
        public static readonly ProfilerMarker MeshBuild = new("ZALRALIA.Spine.MeshBuild");
        public static readonly ProfilerMarker MeshUpload = new("ZALRALIA.Spine.MeshUpload");
        public static readonly ProfilerMarker WaitWorkers = new("ZALRALIA.Spine.WaitWorkers");
        public static readonly ProfilerMarker Notifications = new("ZALRALIA.Spine.Notifications");
        public static readonly ProfilerMarker Transitions = new("ZALRALIA.Spine.Transitions");
        public static readonly ProfilerMarker GraphValidation = new("ZALRALIA.Spine.GraphValidation");
    }
}
