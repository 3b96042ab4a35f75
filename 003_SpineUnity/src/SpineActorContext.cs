/*
 * Runs one Spine skeleton and its AnimationState as a single-shot job. The caller queues commands
 * and an optional presentation snapshot, one thread executes them once, the caller reads the
 * results, and ReturnLease re-arms the context. The job state and a lease number are packed into
 * one long, so each step is a compare-and-swap or a volatile write: Ready, then Queued, then
 * Running, then Completed or Faulted, or Queued then Cancelled. During a run, presentation
 * requests are applied first, then the queued commands, then animation update and apply, world
 * transform and an optional mesh build, and the track graph is re-checked after each change.
 * AnimationState callbacks fill the event and playback-change lists, using two dictionaries to map
 * track entries to playback ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Spine.Unity
{
    internal sealed class SpineActorContext
    {
        /// <summary>
        /// Maps a command's positive playback id to the entry it created; entryIds is the reverse
        /// map. Presentation entries are stored only in entryIds, under a negative revision, so
        /// they never resolve here.
        /// </summary>
        private readonly Dictionary<long, TrackEntry> entries = new Dictionary<long, TrackEntry>();
        private readonly Dictionary<TrackEntry, long> entryIds = new Dictionary<TrackEntry, long>();
        /// <summary>
        /// Scratch for ValidateGraph: visited detects an entry reached twice, and traversal keeps
        /// every reachable entry in breadth-first order. Other methods reuse traversal as the entry
        /// list from the most recent validation.
        /// </summary>
        private readonly HashSet<TrackEntry> visited = new HashSet<TrackEntry>();
        private readonly List<TrackEntry> traversal = new List<TrackEntry>(128);
        private readonly SkeletonRendererInstruction instructions = new SkeletonRendererInstruction();
        private readonly MeshGenerator generator = new MeshGenerator();
        /// <summary>
        /// Passed to every execution budget scope and released by ReleaseResources.
        /// </summary>
        private readonly SpineAllocationLedger allocations;
        /// <summary>
        /// Both lists are cleared by Queue and capped at 1024 items, and they are only read between
        /// a completed run and the next Queue.
        /// </summary>
        private readonly List<SpineActorEvent> events = new List<SpineActorEvent>();
        private readonly List<SpinePlaybackChange> changes = new List<SpinePlaybackChange>();
        /// <summary>
        /// Scratch list for RebuildDirection, reused on each call.
        /// </summary>
        private readonly List<QueueEntry> rebuild = new List<QueueEntry>();
        private readonly Skeleton skeleton;
        private readonly long actorId;
        private readonly AnimationState state;
        /// <summary>
        /// Snapshot of tracks 0 to 15, rebuilt at the end of every successful run, with null where
        /// a track has no entry.
        /// </summary>
        private readonly SpineTrackView?[] tracks = new SpineTrackView?[16];
        /// <summary>
        /// Bone indices added by ObserveBone commands; nothing shown removes them, and the list is
        /// capped at 64.
        /// </summary>
        private readonly List<int> observedBones = new List<int>();
        private readonly List<SpineBoneView> boneViews = new List<SpineBoneView>();
        private readonly List<int> materials = new List<int>();
        private readonly SpineActorMetadata metadata;

        /// <summary>
        /// Inputs for one run, set by Queue and read by ExecuteClaimed.
        /// </summary>
        private SpineActorCommand[] commands;
        private int commandCount;
        /// <summary>
        /// Low three bits hold the SpineActorJobState and the remaining bits hold the lease; see
        /// StateStamp.
        /// </summary>
        private long jobState;
        private float deltaTime, translateX, translateY, rotation;
        private UpdateMode updateMode;
        private bool buildMesh;
        /// <summary>
        /// The instruction set from the last build whose geometry changed, compared on each build
        /// to decide whether triangles must be regenerated.
        /// </summary>
        private readonly SkeletonRendererInstruction previousInstructions = new SkeletonRendererInstruction();
        /// <summary>
        /// Animations resolved by ReservePlan, one per plan segment, which ApplyPresentationPlan
        /// then uses by the same index.
        /// </summary>
        private readonly Animation[] planAnimations = new Animation[32];
        /// <summary>
        /// Parallel to traversal: slot i holds the direction variant chosen for traversal[i], or
        /// null.
        /// </summary>
        private readonly Animation[] variantAnimations = new Animation[128];
        /// <summary>
        /// Direction last applied on each track; a track is re-resolved only when the snapshot's
        /// direction differs from this.
        /// </summary>
        private readonly string[] appliedDirections = new string[16];
        /// <summary>
        /// Bookkeeping for the presentation operation in flight on each track: its id, plan, final
        /// entry, and whether that entry completed or was disposed. A revision of 0 means no
        /// operation is tracked.
        /// </summary>
        private readonly TrackEntry[] operationTerminals = new TrackEntry[16];
        private readonly SpineTrackPlan[] operationPlans = new SpineTrackPlan[16];
        private readonly long[] operationRevisions = new long[16];
        private readonly bool[] terminalComplete = new bool[16];
        private readonly bool[] terminalDisposed = new bool[16];
        private SpinePresentationSnapshot presentation;

        /// <summary>
        /// Builds the skeleton in setup pose with the optional skin, scale and color, and computes
        /// an initial world transform so bone data is valid before the first run.
        /// </summary>
        internal SpineActorContext(SpineActorAsset asset, MeshGenerator.Settings settings, string skin, float scaleX, float scaleY, Color color, long actorId)
        {
            this.actorId = actorId;
            AssetVersion = asset.Version;
            MeshGenerator.InitializeGlobalSettings();
            metadata = asset.Metadata;
            skeleton = new Skeleton(asset.Data);
            if (!string.IsNullOrEmpty(skin)) skeleton.SetSkin(skin);
            skeleton.ScaleX = scaleX; skeleton.ScaleY = scaleY; skeleton.SetColor(color); skeleton.SetupPose();
            skeleton.UpdateWorldTransform(Physics.Update);
            // Every state callback is subscribed here, so all events, disposals and completions
            // during Update and Apply pass through this context.
            state = new AnimationState(asset.StateData) { MaximumQueuedEvents = 1024, MaximumTrackEntries = 128 };
            state.Event += CollectEvent; state.Dispose += OnDisposed; state.Complete += OnComplete;
            // Copies the caller's mesh settings but forces immutableTriangles off, so triangles
            // can change between builds and GeometryVersion tracks when they do.
            generator.settings = new MeshGenerator.Settings { useClipping = settings.useClipping, zSpacing = settings.zSpacing, tintBlack = settings.tintBlack,
                canvasGroupCompatible = settings.canvasGroupCompatible, pmaVertexColors = settings.pmaVertexColors, addNormals = settings.addNormals,
                calculateTangents = settings.calculateTangents, immutableTriangles = false };
            allocations = new SpineAllocationLedger(asset.EstimatedContextBytes, 8L * 1024 * 1024,
                2048L * 1024 * 1024, asset.PrepaidGrowthBytes);
        }

        internal void ReleaseResources() { allocations.Dispose(); }

        /// <summary>
        /// Shifts the lease past the three state bits. For example, lease 5 with a state whose
        /// value is 2 gives 5 &lt;&lt; 3 | 2 = 42, and masking 42 with 7 gives back 2; any state
        /// value must therefore fit in three bits.
        /// </summary>
        private static long StateStamp(long lease, SpineActorJobState state) { return (lease << 3) | (int)state; }
        /// <summary>
        /// Ignores the lease bits, so this reports the state of whichever lease was written last.
        /// </summary>
        internal SpineActorJobState JobState { get { return (SpineActorJobState)(Volatile.Read(ref jobState) & 7L); } }
        /// <summary>
        /// Number of distinct track entries found by the most recent ValidateGraph.
        /// </summary>
        internal int GraphEntries { get; private set; }
        internal bool HasPhysics { get { return skeleton.PhysicsConstraints.Count != 0; } }
        internal long Step { get; private set; }
        internal int Generation { get; private set; }
        /// <summary>
        /// Zero until the first mesh build, then incremented each time the triangle layout changes;
        /// Upload compares it with the caller's last uploaded version.
        /// </summary>
        internal long GeometryVersion { get; private set; }
        internal int AssetVersion { get; }
        internal long Lease { get; private set; }
        internal bool HasMesh { get; private set; }
        internal int EventCount { get { return events.Count; } }
        internal int VertexCount { get { return generator.VertexCount; } }
        internal int MaterialCount { get { return materials.Count; } }
        internal int MaterialId(int index) { return materials[index]; }
        internal int ObservedBoneCount { get { return observedBones.Count; } }
        internal int ObservedBoneIndex(int i) { return observedBones[i]; }
        internal SpineBoneView BoneView(int i) { return boneViews[i]; }
        internal SpineTrackView? Track(int index) { return tracks[index]; }
        internal SpineActorEvent Event(int index) { return events[index]; }
        internal Exception Failure { get; private set; }
        /// <summary>
        /// Stopwatch ticks for the run, both reset to 0 by Queue.
        /// </summary>
        internal long StartedTimestamp, FinishedTimestamp;
        internal int ExecutingThreadId;
        internal int ChangeCount { get { return changes.Count; } }
        internal SpinePlaybackChange Change(int index) { return changes[index]; }

        /// <summary>
        /// Accepted only in the Ready state. The command array is kept by reference, so the caller
        /// must not reuse it until the run finishes. All outputs are cleared before the Queued
        /// stamp is published, so a thread that observes Queued also sees the new inputs.
        /// </summary>
        internal bool Queue(SpineActorCommand[] commands, int count, float delta, Vector3 translation, float rotation,
            UpdateMode mode, bool mesh, int generation, long step, long lease, SpinePresentationSnapshot presentation)
        {
            if (JobState != SpineActorJobState.Ready) return false;
            this.commands = commands; commandCount = count; deltaTime = delta; this.presentation = presentation;
            translateX = translation.x; translateY = translation.y; this.rotation = rotation; updateMode = mode;
            buildMesh = mesh; Generation = generation; Step = step; Lease = lease;
            StartedTimestamp = 0; FinishedTimestamp = 0; Failure = null; HasMesh = false; events.Clear(); changes.Clear();
            Volatile.Write(ref jobState, StateStamp(lease, SpineActorJobState.Queued));
            return true;
        }
        /// <summary>
        /// Succeeds only while the job is still Queued under the current lease. Once a worker has
        /// switched it to Running, the compare fails and this returns false.
        /// </summary>
        internal bool CancelUnstarted()
        {
            long expected = StateStamp(Lease, SpineActorJobState.Queued);
            return Interlocked.CompareExchange(ref jobState, StateStamp(Lease, SpineActorJobState.Cancelled), expected) == expected;
        }
        /// <summary>
        /// Claims the job under the lease currently stored, for callers that run it inline.
        /// </summary>
        internal void Execute(bool worker = false) { ExecuteClaimed(Lease, worker); }
        /// <summary>
        /// The compare-and-swap lets exactly one caller move Queued to Running for this lease. A
        /// stale lease, a cancelled job or a second caller returns without touching any state.
        /// </summary>
        internal void ExecuteClaimed(long expectedLease, bool worker)
        {
            long expected = StateStamp(expectedLease, SpineActorJobState.Queued);
            if (Interlocked.CompareExchange(ref jobState, StateStamp(expectedLease, SpineActorJobState.Running), expected) != expected) return;
            StartedTimestamp = Stopwatch.GetTimestamp();
            ExecutingThreadId = Thread.CurrentThread.ManagedThreadId;
            if (worker) SpineActorScheduler.WorkerStarted();
            try
            {
                // Everything that mutates the skeleton or state runs inside this budget scope, and
                // any exception it raises makes the run Faulted.
                using (new SpineExecutionBudget(393210, 8L * 1024 * 1024, allocations))
                {
                // Fills traversal and GraphEntries, which ExecutePresentation relies on before any
                // command runs.
                ValidateGraph();
                ExecutePresentation();
                for (int i = 0; i < commandCount; i++)
                {
                    ApplyCommand(commands[i]);
                    // Only commands that can alter track entries trigger another full validation.
                    if (ChangesTrackGraph(commands[i].Kind)) ValidateGraph();
                }
                using (SpineRuntimeProfiler.Animation.Auto())
                {
                    // AnimationState advances first, then the skeleton's own time, so that Apply
                    // sees the updated entry times.
                    state.Update(deltaTime); skeleton.Update(deltaTime);
                }
                // Placed after Update and before Apply, so clock-driven track times replace the
                // times Update just advanced and are the ones used for the pose.
                SynchronizePresentationTimes();
                using (SpineRuntimeProfiler.Apply.Auto())
                {
                    if (updateMode == UpdateMode.OnlyAnimationStatus) state.ApplyEventTimelinesOnly(skeleton, false);
                    else if (updateMode == UpdateMode.OnlyEventTimelines) state.ApplyEventTimelinesOnly(skeleton, true);
                    else state.Apply(skeleton);
                }
                // Update and Apply may have finished or disposed entries, so traversal is
                // refreshed before PublishPresentation walks it.
                ValidateGraph();
                PublishPresentation();
                // Relies on the enum ordering: the modes at or above EverythingExceptMesh also
                // compute world transforms.
                if (updateMode >= UpdateMode.EverythingExceptMesh)
                {
                    using (SpineRuntimeProfiler.WorldTransform.Auto())
                    {
                        // The physics translate and rotate calls are made only when nonzero
                        // movement was queued; UpdateWorldTransform then steps physics with it.
                        if (translateX != 0 || translateY != 0) skeleton.PhysicsTranslate(translateX, translateY);
                        if (rotation != 0) skeleton.PhysicsRotate(0, 0, rotation);
                        skeleton.UpdateWorldTransform(Physics.Update);
                    }
                }
                // A mesh is built only in FullUpdate when the caller asked for one, so in every
                // other case HasMesh stays false and Upload throws.
                if (buildMesh && updateMode == UpdateMode.FullUpdate)
                {
                    using (SpineRuntimeProfiler.Instructions.Auto())
                        MeshGenerator.GenerateSkeletonRendererInstruction(instructions, skeleton, null, null, false, generator.settings.immutableTriangles, true);
                    // The first build always counts as a geometry change because GeometryVersion
                    // is still 0. After that, only an instruction difference regenerates
                    // triangles.
                    bool geometry = GeometryVersion == 0 || SkeletonRendererInstruction.GeometryNotEqual(instructions, previousInstructions, false);
                    generator.Begin();
                    if (instructions.hasActiveClipping) generator.BuildMesh(instructions, geometry); else generator.BuildMeshWithArrays(instructions, geometry);
                    using (SpineRuntimeProfiler.MeshValidation.Auto()) ValidateMesh();
                    // previousInstructions and GeometryVersion change together, so after any build
                    // GeometryVersion is at least 1.
                    if (geometry) { previousInstructions.Set(instructions); GeometryVersion++; }
                    materials.Clear();
                    // Material ids follow submesh order, so MaterialId(i) belongs to submesh i.
                    foreach (SubmeshInstruction si in instructions.submeshInstructions) materials.Add(si.materialId);
                    HasMesh = true;
                }
                using (SpineRuntimeProfiler.Snapshots.Auto())
                {
                // Bone views are taken after the world transform, and observed indices index
                // directly into the skeleton's bone array.
                boneViews.Clear(); foreach (int bi in observedBones) boneViews.Add(new SpineBoneView(skeleton.Bones.Items[bi], skeleton, generator.settings.zSpacing));
                for (int t = 0; t < tracks.Length; t++)
                {
                    // An entry not found in entryIds reports playback 0; presentation entries
                    // report their negative revision.
                    TrackEntry entry = state.GetTrack(t); long playback = 0; if (entry != null) entryIds.TryGetValue(entry, out playback);
                    tracks[t] = entry == null ? default(SpineTrackView?) : new SpineTrackView(t, metadata.FindAnimation(entry.Animation.Name), entry.Loop, entry.TrackTime, entry.Delay,
                        entry.MixDuration, entry.TrackEnd, playback, Generation, Step, actorId);
                }
                }
                }
                // The Completed stamp is written last, after all outputs are ready, so a reader
                // that sees Completed can read them.
                FinishedTimestamp = Stopwatch.GetTimestamp();
                if (worker) SpineActorScheduler.WorkerFinished();
                Volatile.Write(ref jobState, StateStamp(expectedLease, SpineActorJobState.Completed));
            }
            catch (Exception exception)
            {
                // Any exception ends in Faulted with Failure set; ReturnLease refuses Faulted, so
                // the context cannot be queued again.
                Failure = exception;
                FinishedTimestamp = Stopwatch.GetTimestamp();
                if (worker) SpineActorScheduler.WorkerFinished();
                Volatile.Write(ref jobState, StateStamp(expectedLease, SpineActorJobState.Faulted));
            }
        }

        /// <summary>
        /// Vertex data is written on every call, but triangles only when the caller's version
        /// differs. For example, with uploadedGeometry 3 and GeometryVersion 3 the triangles are
        /// skipped, and after a rebuild to 4 they are refilled. The default 0 always refills,
        /// because GeometryVersion is at least 1 once HasMesh is set.
        /// </summary>
        internal void Upload(Mesh mesh, long uploadedGeometry = 0)
        {
            if (JobState != SpineActorJobState.Completed || !HasMesh) throw new InvalidOperationException("Uncompleted Spine mesh.");
            using (SpineRuntimeProfiler.MeshUpload.Auto())
            using (new SpineExecutionBudget(393210, 8L * 1024 * 1024, allocations))
            {
                generator.FillVertexData(mesh);
                if (uploadedGeometry != GeometryVersion) generator.FillTriangles(mesh);
                generator.FillLateVertexData(mesh);
            }
        }
        /// <summary>
        /// The command array reference is dropped so the caller can recycle it. The stored lease is
        /// kept in the Ready stamp until the next Queue supplies a new one.
        /// </summary>
        internal void ReturnLease()
        {
            if (JobState != SpineActorJobState.Completed && JobState != SpineActorJobState.Cancelled)
                throw new InvalidOperationException("An executing or failed Spine context cannot be reused.");
            commands = null; Volatile.Write(ref jobState, StateStamp(Lease, SpineActorJobState.Ready));
        }

        /// <summary>
        /// Relies on the enum ordering: every kind whose value lies between Set and ClearNext,
        /// inclusive, is treated as changing the track graph.
        /// </summary>
        private static bool ChangesTrackGraph(SpineActorCommandKind kind)
        {
            return kind >= SpineActorCommandKind.Set && kind <= SpineActorCommandKind.ClearNext;
        }

        /// <summary>
        /// Any entry created by Set, Add, SetEmpty or AddEmpty is recorded under the command's
        /// PlaybackId at the end; other kinds leave entry null.
        /// </summary>
        private void ApplyCommand(SpineActorCommand command)
        {
            TrackEntry entry = null;
            switch (command.Kind)
            {
                case SpineActorCommandKind.ObserveBone:
                    // The Track field carries a bone index here. Repeated indices are ignored, and
                    // a 65th distinct bone throws.
                    if (!observedBones.Contains(command.Track))
                    {
                        if (observedBones.Count >= 64)
                            throw new InvalidOperationException("Spine bone observation budget exceeded.");
                        observedBones.Add(command.Track);
                    }
                    break;
                case SpineActorCommandKind.Set: entry = state.SetAnimation(command.Track, command.Name, command.Loop); break;
                case SpineActorCommandKind.Add: entry = state.AddAnimation(command.Track, command.Name, command.Loop, command.Delay); break;
                case SpineActorCommandKind.SetEmpty: entry = state.SetEmptyAnimation(command.Track, command.Value); break;
                case SpineActorCommandKind.AddEmpty: entry = state.AddEmptyAnimation(command.Track, command.Value, command.Delay); break;
                case SpineActorCommandKind.Clear: state.ClearTrack(command.Track); break;
                case SpineActorCommandKind.ClearAll: state.ClearTracks(); break;
                // Queued entries are cleared only when the track's current entry maps to the
                // command's id. An unmapped current entry reads as id 0, so it matches a command
                // whose PlaybackId is 0.
                case SpineActorCommandKind.ClearNext:
                {
                    entry = state.GetTrack(command.Track);
                    long id = 0; if (entry != null) entryIds.TryGetValue(entry, out id);
                    // entry is reset so that ClearNext never records a new mapping.
                    if (entry != null && id == command.PlaybackId) state.ClearNext(entry); entry = null;
                    break;
                }
                case SpineActorCommandKind.RebuildDirection: RebuildDirection(command.Track, command.Name); break;
                case SpineActorCommandKind.TimeScale: state.TimeScale = command.Value; break;
                case SpineActorCommandKind.ScaleX: skeleton.ScaleX = command.Value; break;
                case SpineActorCommandKind.ScaleY: skeleton.ScaleY = command.Value; break;
                case SpineActorCommandKind.Skin: skeleton.SetSkin(command.Name); break;
                case SpineActorCommandKind.SetupPose: skeleton.SetupPose(); break;
                case SpineActorCommandKind.SetupSlots: skeleton.SetupPoseSlots(); break;
                case SpineActorCommandKind.Color: skeleton.SetColor(command.Color); break;
                // The remaining kinds edit an existing entry by playback id. When the id is not
                // mapped, for example because its entry was disposed, the command does nothing
                // before its kind is checked.
                default:
                    TrackEntry existing;
                    if (!entries.TryGetValue(command.PlaybackId, out existing)) return;
                    switch (command.Kind)
                    {
                        case SpineActorCommandKind.MixDuration: existing.MixDuration = command.Value; break;
                        case SpineActorCommandKind.TrackTime: existing.TrackTime = command.Value; break;
                        case SpineActorCommandKind.TrackEnd: existing.TrackEnd = command.Value; break;
                        case SpineActorCommandKind.Delay: existing.Delay = command.Value; break;
                        default: throw new InvalidOperationException("Invalid Spine actor command.");
                    }
                    break;
            }
            // Reusing a PlaybackId overwrites entries, but the older entry keeps its entryIds
            // mapping; OnDisposed's check that the mapping points back prevents reporting the
            // wrong entry as cancelled.
            if (entry != null) { entries[command.PlaybackId] = entry; entryIds[entry] = command.PlaybackId; }
        }

        /// <summary>
        /// Raised by AnimationState during Update or Apply. Exceeding 1024 throws, which faults the
        /// whole run.
        /// </summary>
        private void CollectEvent(TrackEntry entry, Event e)
        {
            if (events.Count >= 1024) throw new InvalidOperationException("Spine notification budget exceeded.");
            // An entry without a mapping reports playback id 0.
            long id; entryIds.TryGetValue(entry, out id);
            SpineTrackView view = new SpineTrackView(entry.TrackIndex, metadata.FindAnimation(entry.Animation.Name), entry.Loop, entry.TrackTime, entry.Delay,
                entry.MixDuration, entry.TrackEnd, id, Generation, Step, actorId);
            SpineExecutionBudget.EnsureListCapacity(events, events.Count + 1);
            events.Add(new SpineActorEvent(metadata.FindEvent(e.Data.Name), view, Step, e));
        }
        /// <summary>
        /// The presentation terminal flag is set before the id check, so presentation entries with
        /// negative ids are still tracked.
        /// </summary>
        private void OnDisposed(TrackEntry entry)
        {
            PresentationDisposed(entry);
            if (updateMode != UpdateMode.FullUpdate && updateMode != UpdateMode.EverythingExceptMesh)
                entry.Animation.Apply(skeleton, 0, 0, false, null, 0, MixFrom.Current, false, true, false);
            long id; if (!entryIds.TryGetValue(entry, out id)) return;
            TrackEntry mapped;
            // A Cancelled change is reported only for positive command ids whose entries mapping
            // still points to this exact entry, and that mapping is removed with it.
            if (id > 0 && entries.TryGetValue(id, out mapped) && mapped == entry) { AddChange(id, SpinePlaybackStatus.Cancelled); entries.Remove(id); }
            entryIds.Remove(entry);
        }
        /// <summary>
        /// Looping entries and presentation entries with negative ids never produce a Completed
        /// change; only a non-looping command entry does.
        /// </summary>
        private void OnComplete(TrackEntry entry)
        {
            PresentationComplete(entry);
            long id; if (!entry.Loop && entryIds.TryGetValue(entry, out id) && id > 0) AddChange(id, SpinePlaybackStatus.Completed);
        }
        /// <summary>
        /// Reports a playback status, throwing past 1024 pending changes, which faults the run.
        /// </summary>
        private void AddChange(long id, SpinePlaybackStatus status) {
            if (changes.Count >= 1024) throw new InvalidOperationException("Spine completion budget exceeded.");
            SpineExecutionBudget.EnsureListCapacity(changes, changes.Count + 1);
            changes.Add(new SpinePlaybackChange(id, status));
        }

        /// <summary>
        /// Walks breadth-first from every non-null track root along Next and MixingFrom. Every
        /// entry must be reached once, have an animation, and carry mixing links that point back at
        /// it. Limits are 16 track slots (null slots included), 128 entries, and a MixingFrom chain
        /// of at most 32 per entry.
        /// </summary>
        private void ValidateGraph()
        {
            using (SpineRuntimeProfiler.GraphValidation.Auto())
            {
                visited.Clear(); traversal.Clear();
                if (state.Tracks.Count > 16) throw new InvalidOperationException("Spine track budget exceeded.");
                foreach (TrackEntry root in state.Tracks) if (root != null) traversal.Add(root);
                for (int i = 0; i < traversal.Count; i++) {
                    TrackEntry entry = traversal[i];
                    if (!visited.Add(entry) || entry.Animation == null) throw new InvalidOperationException("Invalid or cyclic Spine track graph.");
                    if (visited.Count > 128) throw new InvalidOperationException("Spine entry budget exceeded.");
                    if ((entry.MixingFrom != null && entry.MixingFrom.MixingTo != entry) || (entry.MixingTo != null && entry.MixingTo.MixingFrom != entry))
                        throw new InvalidOperationException("Inconsistent Spine mixing links.");
                    if (entry.Next != null) traversal.Add(entry.Next);
                    if (entry.MixingFrom != null) traversal.Add(entry.MixingFrom);
                    // The counter stops this inner walk after 33 steps, so a MixingFrom cycle
                    // throws instead of looping forever before the visited check could catch it.
                    int depth = 0; for (TrackEntry from = entry.MixingFrom; from != null; from = from.MixingFrom) if (++depth > 32)
                            throw new InvalidOperationException("Spine mixing depth exceeded.");
                }
                GraphEntries = visited.Count;
            }
        }

        /// <summary>
        /// Checks the generated buffers before they can be uploaded: the vertex count must lie
        /// between 0 and 65535 and fit every buffer, and positions and texture coordinates must be
        /// finite. Index checks are left to the generator.
        /// </summary>
        private void ValidateMesh() {
            MeshGeneratorBuffers buffers = generator.Buffers;
            int count = buffers.vertexCount;
            if (count < 0 || count > 65535 || count > buffers.vertexBuffer.Length ||
                count > buffers.uvBuffer.Length || count > buffers.colorBuffer.Length)
                throw new InvalidOperationException("Invalid Spine mesh buffer shape.");
            for (int i = 0; i < count; i++)
            {
                Vector3 p = buffers.vertexBuffer[i]; Vector2 uv = buffers.uvBuffer[i];
                if (!SpineActorLimits.Finite(p.x) || !SpineActorLimits.Finite(p.y) || !SpineActorLimits.Finite(p.z))
                    throw new InvalidOperationException("Non-finite Spine mesh vertex.");
                if (!SpineActorLimits.Finite(uv.x) || !SpineActorLimits.Finite(uv.y))
                    throw new InvalidOperationException("Non-finite Spine texture coordinate.");
            }
            generator.ValidateActorIndices(393210);
        }

        /// <summary>
        /// Re-queues a track under a new direction prefix. Each animation named "a/b" becomes
        /// prefix + "/b", so "left/run" with prefix "right" becomes "right/run". Entries without a
        /// slash, or whose new name has no metadata, are dropped. If nothing qualifies, the track
        /// is left untouched.
        /// </summary>
        private void RebuildDirection(int track, string prefix)
        {
            rebuild.Clear();
            for (TrackEntry entry = state.GetTrack(track); entry != null; entry = entry.Next)
            {
                // The budget is checked before any entry is skipped, so the limit covers the whole
                // chain, not only kept entries.
                if (rebuild.Count >= 128) throw new InvalidOperationException("Spine queue rebuild budget exceeded.");
                int slash = entry.Animation.Name.IndexOf('/'); if (slash < 0) continue;
                string name = prefix + "/" + entry.Animation.Name.Substring(slash + 1);
                if (metadata.FindAnimation(name) == null) continue;
                rebuild.Add(new QueueEntry { Name = name, Loop = entry.Loop, Time = entry.TrackTime, Delay = entry.Delay, Mix = entry.MixDuration, End = entry.TrackEnd });
            }
            if (rebuild.Count == 0) return;
            state.ClearTrack(track);
            for (int i = 0; i < rebuild.Count; i++)
            {
                QueueEntry queued = rebuild[i];
                // The first kept entry replaces the cleared track, and the others are appended.
                // Each one gets back the time, delay, mix and end it had before.
                TrackEntry entry = i == 0 ? state.SetAnimation(track, queued.Name, queued.Loop) : state.AddAnimation(track, queued.Name, queued.Loop, queued.Delay);
                entry.TrackTime = queued.Time; entry.Delay = queued.Delay; entry.MixDuration = queued.Mix; entry.TrackEnd = queued.End;
            }
        }
        /// <summary>
        /// Animations without metadata count as having no event keys.
        /// </summary>
        private int EventKeys(Animation animation)
        {
            SpineAnimationMetadata m = metadata.FindAnimation(animation.Name);
            return m == null ? 0 : m.EventKeyCount;
        }
        /// <summary>
        /// Two animations are compatible when their durations match and their event timelines,
        /// taken in order with other timelines skipped, hold identical events by time, name, int,
        /// float and string. For example, if before has one event timeline and after has none, j
        /// reaches the end while i does not, so the result is false.
        /// </summary>
        private static bool CompatibleVariant(Animation before, Animation after)
        {
            if (after == null || before.Duration != after.Duration) return false;
            int i = 0, j = 0;
            while (true)
            {
                while (i < before.Timelines.Count && !(before.Timelines.Items[i] is EventTimeline)) ++i;
                while (j < after.Timelines.Count && !(after.Timelines.Items[j] is EventTimeline)) ++j;
                if (i == before.Timelines.Count || j == after.Timelines.Count)
                    return i == before.Timelines.Count && j == after.Timelines.Count;
                Spine.Event[] left = ((EventTimeline)before.Timelines.Items[i++]).Events;
                Spine.Event[] right = ((EventTimeline)after.Timelines.Items[j++]).Events;
                if (left.Length != right.Length) return false;
                for (int k = 0; k < left.Length; k++) if (left[k].Time != right[k].Time || left[k].Data.Name != right[k].Data.Name ||
                    left[k].Int != right[k].Int || left[k].Float != right[k].Float || left[k].String != right[k].String) return false;
            }
        }
        /// <summary>
        /// Returns Unchanged when there is no pose revision. All checks come before any mutation,
        /// so Invalid, from an unknown skin or an incompatible variant, leaves the skeleton and
        /// state as they were.
        /// </summary>
        private SpinePresentationResult ApplyPresentationPose()
        {
            if (presentation.PoseRevision == 0) return SpinePresentationResult.Unchanged;
            if (presentation.Skin != null && skeleton.Data.FindSkin(presentation.Skin) == null) return SpinePresentationResult.Invalid;
            for (int i = 0; i < traversal.Count; i++)
            {
                // Clearing the slot first keeps a variant chosen in an earlier run from being
                // applied to a different entry at the same index.
                TrackEntry entry = traversal[i]; variantAnimations[i] = null;
                string direction = presentation.Directions[entry.TrackIndex];
                // Only entries whose track direction changed and whose animation name contains a
                // slash get a directed variant.
                if (direction == null || direction == appliedDirections[entry.TrackIndex] || entry.Animation.Name.IndexOf('/') < 0) continue;
                Animation variant = skeleton.Data.FindAnimation(SpinePresentation.DirectedName(direction, entry.Animation.Name));
                if (!CompatibleVariant(entry.Animation, variant)) return SpinePresentationResult.Invalid;
                variantAnimations[i] = variant;
            }
            // Reset drops all tracks and forgets every tracked operation; otherwise each
            // compatible variant is swapped into its existing entry.
            if (presentation.Reset)
            {
                state.ClearTracks();
                Array.Clear(operationRevisions, 0, operationRevisions.Length); Array.Clear(operationPlans, 0, operationPlans.Length);
                Array.Clear(operationTerminals, 0, operationTerminals.Length);
            }
            else
                for (int i = 0; i < traversal.Count; i++) if (variantAnimations[i] != null) state.SetPresentationVariant(traversal[i], variantAnimations[i]);
            // The skin is changed only when its name differs, and slots are then reset to setup so
            // attachments from the old skin do not remain.
            if ((skeleton.Skin == null ? presentation.Skin != null : skeleton.Skin.Name != presentation.Skin))
            { skeleton.SetSkin(presentation.Skin == null ? null : skeleton.Data.FindSkin(presentation.Skin)); skeleton.SetupPoseSlots(); }
            if (presentation.SetupPose || presentation.Reset) skeleton.SetupPose();
            skeleton.ScaleX = presentation.ScaleX; skeleton.ScaleY = presentation.ScaleY; skeleton.SetColor(presentation.Color);
            state.TimeScale = presentation.TimeScale;
            // Copies 16 directions, so the snapshot's Directions array must hold at least 16
            // entries.
            Array.Copy(presentation.Directions, appliedDirections, appliedDirections.Length);
            return SpinePresentationResult.Applied;
        }
        /// <summary>
        /// Checks that a track plan fits before anything is changed. Names are resolved with the
        /// track's applied direction, falling back to the skin name. Limits that can never be met
        /// return RejectedCapacityPermanent, limits that may free up later return DeferredCapacity,
        /// and notification capacity is reserved up front.
        /// </summary>
        private SpinePresentationResult ReservePlan(int track, SpinePresentationRequest request)
        {
            SpineTrackPlan plan = request.Plan;
            bool afterCurrent = (request.FinishCurrent || request.Transition == SpineStateTransition.AfterCurrent) && state.GetTrack(track) != null;
            // Reads plan[0], so a plan must have at least one segment. A leading Clear adds one
            // empty entry when appending after the current entry, and none when it clears the
            // track.
            int addCount = plan[0].Kind == SpineSegmentKind.Clear ? (afterCurrent ? 1 : 0) : plan.Count;
            long eventPotential = 0; int entryCount = 0, currentDepth = 0;
            foreach (TrackEntry root in state.Tracks) if (root != null) ++entryCount;
            foreach (TrackEntry entry in traversal) eventPotential += EventKeys(entry.Animation);
            for (TrackEntry from = state.GetTrack(track); from != null; from = from.MixingFrom) ++currentDepth;
            for (int i = 0; i < plan.Count; i++)
            {
                SpinePresentationSegment segment = plan[i]; Animation animation = null;
                if (segment.Kind == SpineSegmentKind.Animation)
                {
                    string name = !plan.Directional && appliedDirections[track] == null
                        ? segment.Name : SpinePresentation.DirectedName(appliedDirections[track] ?? skeleton.Skin?.Name, segment.Name);
                    animation = skeleton.Data.FindAnimation(name);
                    if (animation == null) return SpinePresentationResult.Invalid;
                    eventPotential += EventKeys(animation);
                }
                planAnimations[i] = animation;
            }
            // The permanent checks use only non-null roots and the length of the new chain. The
            // deferred checks use the whole graph and the current mixing depth, which can shrink
            // as mixes finish.
            if (entryCount + addCount > 128 ||
                addCount + (state.GetTrack(track) == null ? 0 : 1) > 32)
                return SpinePresentationResult.RejectedCapacityPermanent;
            if (GraphEntries + addCount > 128 ||
                (addCount != 0 && currentDepth + addCount + (state.GetTrack(track) == null ? 0 : 1) > 32))
                return SpinePresentationResult.DeferredCapacity;
            // Worst-case notification count. For example, 10 event keys, 5 graph entries, 2
            // additions, 3 events and 1 change give 20 + 56 + 3 + 1 = 80, which is under 1024, so
            // 80 is reserved.
            long maximum = eventPotential * 2 + 8L * (GraphEntries + addCount) + events.Count + changes.Count;
            if (maximum > 1024) return SpinePresentationResult.RejectedCapacityPermanent;
            int notificationCapacity = (int)maximum;
            long retained = SpineExecutionBudget.ListReservationBytes(events, notificationCapacity)
                + SpineExecutionBudget.ListReservationBytes(changes, notificationCapacity);
            if (!state.TryReservePresentation(addCount, notificationCapacity, retained, track + 1, traversal))
                return SpinePresentationResult.DeferredCapacity;
            // Growing the lists here means the callbacks that run during Update add into capacity
            // that already exists.
            if (events.Capacity < notificationCapacity) events.Capacity = notificationCapacity;
            if (changes.Capacity < notificationCapacity) changes.Capacity = notificationCapacity;
            return SpinePresentationResult.Applied;
        }
        /// <summary>
        /// Builds the plan on the track, either appended after the current entry (extend) or
        /// replacing it. The entry the plan ends on becomes the track's terminal. Every plan entry
        /// is mapped under the negative request revision, so command playback callbacks ignore it.
        /// </summary>
        private void ApplyPresentationPlan(int track, SpinePresentationRequest request)
        {
            SpineTrackPlan plan = request.Plan;
            TrackEntry current = state.GetTrack(track), terminal = null;
            bool extend = (request.FinishCurrent || request.Transition == SpineStateTransition.AfterCurrent) && current != null;
            if (extend) state.ClearNext(current);
            for (int i = 0; i < plan.Count; i++)
            {
                SpinePresentationSegment segment = plan[i];
                if (segment.Kind == SpineSegmentKind.Clear)
                {
                    // A Clear segment ends the plan: when extending, a zero-mix empty entry
                    // becomes the terminal; otherwise the track is cleared and the terminal stays
                    // null.
                    if (extend) { terminal = state.AddEmptyAnimation(track, 0, 0); entryIds[terminal] = -request.Revision; }
                    else state.ClearTrack(track);
                    break;
                }
                // When the current entry already plays the same animation with the same loop flag,
                // it is kept and only its queue is cleared, so it does not restart.
                bool preserve = i == 0 && request.Transition == SpineStateTransition.PreserveCurrent && current != null &&
                    current.Animation == planAnimations[i] && current.Loop == segment.Loop;
                if (preserve)
                {
                    state.ClearNext(current); terminal = current;
                }
                else if (segment.Kind == SpineSegmentKind.Empty)
                    terminal = i == 0 && !extend ? state.SetEmptyAnimation(track, segment.MixDuration) : state.AddEmptyAnimation(track, segment.MixDuration, segment.Delay);
                else
                    terminal = i == 0 && !extend ? state.SetAnimation(track, planAnimations[i], segment.Loop) : state.AddAnimation(track, planAnimations[i], segment.Loop, segment.Delay);
                if (!preserve)
                {
                    // A negative MixDuration keeps the mix AnimationState chose. Delay is set
                    // explicitly only for a first replacing entry, clamped to at least 0, because
                    // appended entries receive it through AddAnimation.
                    if (segment.MixDuration >= 0) terminal.MixDuration = segment.MixDuration;
                    terminal.TrackTime = segment.TrackTime; terminal.TrackEnd = segment.TrackEnd;
                    if (i == 0 && !extend) terminal.Delay = Math.Max(0, segment.Delay);
                }
                entryIds[terminal] = -request.Revision;
            }
            // An OperationId of 0 leaves nothing tracked, so the synchronize and publish steps
            // skip this track. A null terminal, from a clearing plan, counts as already complete.
            operationRevisions[track] = request.OperationId;
            operationPlans[track] = request.OperationId == 0 ? null : plan;
            operationTerminals[track] = request.OperationId == 0 ? null : terminal;
            terminalComplete[track] = terminal == null; terminalDisposed[track] = false;
        }
        /// <summary>
        /// Applies the pose first and re-validates, because Reset or variant swaps change the
        /// graph. Each track request with a nonzero revision is then reserved and applied.
        /// </summary>
        private void ExecutePresentation() {
            if (presentation == null) return;
            presentation.PoseResult = ApplyPresentationPose();
            ValidateGraph();
            for (int track = 0; track < presentation.Tracks.Length; track++)
            {
                SpinePresentationRequest request = presentation.Tracks[track];
                if (request.Revision == 0) continue;
                // Plans that depend on a direction are reserved only when the pose was unchanged
                // or applied; otherwise they are marked Invalid.
                SpinePresentationResult result = request.Plan.Directional || presentation.Directions[track] != null
                    ? presentation.PoseRevision == 0 || presentation.PoseResult == SpinePresentationResult.Applied
                        ? ReservePlan(track, request) : SpinePresentationResult.Invalid
                    : ReservePlan(track, request);
                // Re-validation after each applied plan keeps traversal and GraphEntries current
                // for the next track's reservation. A deferred request that carries an operation
                // id is reported as RejectedCapacity instead.
                if (result == SpinePresentationResult.Applied) { ApplyPresentationPlan(track, request); ValidateGraph(); }
                else if (request.OperationId != 0 && result == SpinePresentationResult.DeferredCapacity)
                    result = SpinePresentationResult.RejectedCapacity;
                presentation.Results[track] = new SpinePresentationTrackResult { Revision = request.Revision, Result = result };
            }
        }
        /// <summary>
        /// For each tracked operation, takes the candidate clock when its revision matches,
        /// otherwise the active clock. The terminal's track time is set only while that terminal is
        /// still the track's current entry.
        /// </summary>
        private void SynchronizePresentationTimes()
        {
            if (presentation == null) return;
            for (int track = 0; track < operationRevisions.Length; track++)
            {
                long operation = operationRevisions[track]; if (operation == 0) continue;
                SpinePresentationClock clock = presentation.CandidateClocks[track];
                if (clock.Revision != operation) clock = presentation.ActiveClocks[track];
                TrackEntry terminal = operationTerminals[track];
                if (clock.Revision == operation && terminal != null && state.GetTrack(track) == terminal) terminal.TrackTime = clock.Seconds;
            }
        }
        /// <summary>
        /// Publishes graph size and the longest MixingFrom chain, then reports each tracked
        /// operation as Playing or Completed. A completed operation's bookkeeping is cleared, so it
        /// is reported once.
        /// </summary>
        private void PublishPresentation() {
            if (presentation == null) return;
            presentation.GraphEntries = GraphEntries; presentation.MixingDepth = 0;
            foreach (TrackEntry entry in traversal)
            { int depth = 0; for (TrackEntry from = entry.MixingFrom; from != null; from = from.MixingFrom) ++depth; presentation.MixingDepth = Math.Max(presentation.MixingDepth, depth); }
            for (int track = 0; track < operationRevisions.Length; track++)
            {
                if (operationRevisions[track] == 0) continue;
                SpinePresentationTrackResult result = presentation.Results[track];
                SpineTrackPlan plan = operationPlans[track]; SpinePresentationSegment last = plan[plan.Count - 1];
                // Handoff: the plan ends in a loop and its terminal is now current, so the
                // operation counts as finished while the loop keeps playing.
                bool handoff = last.Loop && state.GetTrack(track) == operationTerminals[track];
                TrackEntry entry = operationTerminals[track];
                // A non-empty, non-looping terminal also ends once it is current, its delay has
                // run out and it reports IsComplete, even if no Complete callback fired this run.
                bool endedEntry = last.Kind != SpineSegmentKind.Empty && !last.Loop && state.GetTrack(track) == entry && entry != null &&
                    entry.Delay <= 0 && entry.IsComplete;
                // An operation ending in an Empty segment finishes only through handoff or
                // disposal of its terminal.
                bool terminal = handoff || terminalDisposed[track] || (last.Kind != SpineSegmentKind.Empty && (terminalComplete[track] || endedEntry));
                result.OperationRevision = operationRevisions[track]; result.OperationStatus = terminal ? SpineOperationStatus.Completed : SpineOperationStatus.Playing;
                result.Handoff = handoff; result.Terminal = last; result.Directional = plan.Directional;
                presentation.Results[track] = result;
                if (terminal)
                {
                    operationRevisions[track] = 0; operationPlans[track] = null; operationTerminals[track] = null;
                }
            }
        }
        /// <summary>
        /// Flags completion only for a non-looping entry that is the terminal of its track's
        /// tracked operation.
        /// </summary>
        private void PresentationComplete(TrackEntry entry)
        {
            int track = entry.TrackIndex;
            if (track >= 0 && track < operationTerminals.Length && operationTerminals[track] == entry && !entry.Loop) terminalComplete[track] = true;
        }
        /// <summary>
        /// Any disposal of the tracked terminal, whether it was replaced or cleared, finishes the
        /// operation at the next publish.
        /// </summary>
        private void PresentationDisposed(TrackEntry entry)
        {
            int track = entry.TrackIndex;
            if (track >= 0 && track < operationTerminals.Length && operationTerminals[track] == entry) terminalDisposed[track] = true;
        }

        /// <summary>
        /// Timing captured from an entry before RebuildDirection clears the track.
        /// </summary>
        private struct QueueEntry { internal string Name; internal bool Loop; internal float Time, Delay, Mix, End; }
    }
}
