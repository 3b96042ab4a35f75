/*
 * Steps all registered actors once per frame from Unity's PlayerLoop. On first registration,
 * Install inserts Update into PreLateUpdate and FixedUpdate. Each Update releases retired actors
 * and prepares the actors that belong to the phase. It splits their contexts into worker jobs and
 * serial jobs, runs the worker jobs on a fixed thread pool under a deadline shared by the whole
 * frame (or on the main thread), then runs the serial jobs, commits each actor and delivers
 * notifications. The pool publishes one Batch at a time. Workers claim chunks of eight slots
 * through an interlocked counter and each slot by swapping it to null, so a job runs at most once.
 * When the deadline passes, jobs that have not started are cancelled and workers still running are
 * retired, with a limited number of replacement threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using Unity.Profiling;

namespace Spine.Unity {
	static class SpineActorLimits {
		internal const int Tracks = 16, Commands = 128, PlanSegments = 32;
		internal const int PresentationSegmentBytes = 48;
		internal const long PresentationPlanBytes = 1600L;
		internal const long PresentationBytes = 133760L;
		internal const int Entries = 128, ChainDepth = 32, Events = 1024;
		internal const int Vertices = 65535, Indices = 393210;
		internal const int Actors = 16384;
		internal const long ContextBytes = 8L * 1024 * 1024;
		internal const long TotalContextBytes = 256L * ContextBytes;
		internal const long QuarantineBytes = 128L * 1024 * 1024;
		internal const int ReplacementWorkers = 2, DeadlineMilliseconds = 1000;

		/// <summary>
		/// NaN fails both comparisons and the infinities lie outside the float range, so only
		/// finite values pass.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static bool Finite (float value) { return value >= float.MinValue && value <= float.MaxValue; }
	}

	/// <summary>Fixed worker-thread pool.</summary>
	sealed class SpineActorWorkerPool : IDisposable {
		/// <summary>
		/// One published set of jobs, with a snapshot of each job's lease. ownership packs an
		/// accepting flag with the count of workers currently inside.
		/// </summary>
		sealed class Batch {
			internal readonly SpineActorContext[] Jobs = new SpineActorContext[SpineActorLimits.Actors];
			internal readonly long[] Leases = new long[SpineActorLimits.Actors];
			internal int Next, Count;
			const int AcceptingBit = 1 << 30;
			int ownership;

			internal bool IsReusable { get { return Volatile.Read(ref ownership) == 0; } }
			/// <summary>
			/// Raises the executor count by compare-and-swap only while the accepting flag is set,
			/// so ownership AcceptingBit+2 becomes AcceptingBit+3, and no worker can enter after
			/// Close.
			/// </summary>
			internal bool TryEnter () {
				for (int value = Volatile.Read(ref ownership), observed; (value & AcceptingBit) != 0; value = observed) {
					observed = Interlocked.CompareExchange(ref ownership, value + 1, value);
					if (observed == value) return true;
				}
				return false;
			}
			internal void Exit () { Interlocked.Decrement(ref ownership); }
			/// <summary>
			/// Clears the flag; the batch becomes reusable only after every worker still inside has
			/// called Exit.
			/// </summary>
			internal void Close () { Interlocked.Add(ref ownership, -AcceptingBit); }
			/// <summary>
			/// Leases are snapshotted here, at publication time. The volatile write of ownership
			/// comes after the arrays are filled, so a worker that enters sees the filled slots.
			/// </summary>
			internal void Prepare (IList<SpineActorContext> jobs) {
				if (!IsReusable) throw new InvalidOperationException("Spine batch still has an executor.");
				Count = jobs.Count; Next = 0;
				for (int i = 0; i < Count; i++) { Jobs[i] = jobs[i]; Leases[i] = jobs[i].Lease; }
				Volatile.Write(ref ownership, AcceptingBit);
			}
		}

		/// <summary>
		/// Active and ActiveLease let Execute spot a worker still stuck in a job after the
		/// deadline. Setting Retired to 1 makes its loop exit.
		/// </summary>
		sealed class Worker {
			internal Thread Thread;
			internal SpineActorContext Active;
			internal long ActiveLease;
			internal int Retired;
			// AutoResetEvent is required. A manual event remains signaled and would turn the wait into a busy loop.
			internal readonly AutoResetEvent Wake = new AutoResetEvent(false);
		}

		readonly List<Worker> workers = new List<Worker>();
		readonly List<Batch> batches = new List<Batch>();
		Batch batch;
		readonly int maximumBatches;
		int stopping, replacements;
		internal int WorkerCount { get { return workers.Count; } }
		internal bool HasAvailableWorkers {
			get { foreach (var worker in workers) if (Volatile.Read(ref worker.Retired) == 0) return true; return false; }
		}

		internal SpineActorWorkerPool (int count) {
			// A batch that late workers have not yet left cannot be reused, so the number of live
			// batches is capped and Execute throws past this count.
			maximumBatches = count + SpineActorLimits.ReplacementWorkers + 2;
			try {
				for (int i = 0; i < count; i++) AddWorker();
			} catch {
				// Stops the threads that did start before the exception propagates.
				Dispose();
				throw;
			}
		}

		void AddWorker () {
			var worker = new Worker();
			try {
				worker.Thread = new Thread(() => Run(worker)) { IsBackground = true, Name = "Spine actor " + workers.Count };
				// The worker is listed before Start; if Start throws, it is removed and its event
				// disposed, so the list holds only started threads.
				workers.Add(worker);
				worker.Thread.Start();
			} catch {
				workers.Remove(worker);
				worker.Wake.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Wakes, enters the current batch, then claims eight slots at a time. With Count 20,
		/// claims start at 0, 8 and 16, and the claim at 24 switches to a sweep over every slot
		/// still holding a job, such as slots another worker claimed but left when it was retired.
		/// Execution stops if stopping is set, the worker is retired or a new batch is published.
		/// </summary>
		void Run (Worker worker) {
			bool profiling = false;
			try {
				profiling = true;
				while (Volatile.Read(ref stopping) == 0 && Volatile.Read(ref worker.Retired) == 0) {
					worker.Wake.WaitOne();
					var current = Volatile.Read(ref batch);
					if (current == null || !current.TryEnter()) continue;
					try {
						while (Volatile.Read(ref stopping) == 0 && Volatile.Read(ref worker.Retired) == 0 && current == Volatile.Read(ref batch)) {
							int next = Interlocked.Add(ref current.Next, 8) - 8;
							if (next >= current.Count) {
								for (int i = 0; i < current.Count; i++) {
									if (Volatile.Read(ref stopping) != 0 || Volatile.Read(ref worker.Retired) != 0 || current != Volatile.Read(ref batch)) break;
									if (Volatile.Read(ref current.Jobs[i]) != null) ExecuteTicket(current, worker, i);
								}
								break;
							}
							int end = Math.Min(next + 8, current.Count);
							for (int i = next; i < end; i++) {
								if (Volatile.Read(ref stopping) != 0 || Volatile.Read(ref worker.Retired) != 0) break;
								ExecuteTicket(current, worker, i);
							}
						}
					} finally { current.Exit(); }
				}
			} catch (Exception) {
				// Any exception retires the worker. The finally block always marks it retired and
				// disposes its event, which is why Dispose tolerates ObjectDisposedException from
				// Set.
				Interlocked.Exchange(ref worker.Retired, 1);
			} finally {
				Interlocked.Exchange(ref worker.Retired, 1);
				if (profiling) try { UnityEngine.Profiling.Profiler.EndThreadProfiling(); } catch (Exception) { }
				worker.Wake.Dispose();
			}
		}

		static void ExecuteTicket (Batch current, Worker worker, int index) {
			// Swapping the slot to null claims it, so the chunk path and the sweep cannot run the
			// same job twice. ActiveLease is written before Active so that a reader who sees the
			// job also sees its lease.
			var job = Interlocked.Exchange(ref current.Jobs[index], null);
			if (job == null) return;
			long lease = current.Leases[index];
			Volatile.Write(ref worker.ActiveLease, lease); Volatile.Write(ref worker.Active, job);
			job.ExecuteClaimed(lease, true); Volatile.Write(ref worker.Active, null);
		}

		/// <summary>
		/// Reuses a batch that no worker holds or adds a new one, publishes it, wakes every
		/// non-retired worker, then spins until no job is Queued or Running or the deadline passes.
		/// </summary>
		internal void Execute (IList<SpineActorContext> jobs, long deadline) {
			if (jobs.Count > SpineActorLimits.Actors) throw new InvalidOperationException("Spine batch capacity exceeded.");
			Batch current = null;
			using (SpineRuntimeProfiler.Handoff.Auto()) {
				foreach (var existing in batches) if (existing.IsReusable) { current = existing; break; }
				if (current == null) {
					if (batches.Count >= maximumBatches) throw new InvalidOperationException("Spine unacknowledged batch capacity exceeded.");
					current = new Batch(); batches.Add(current);
				}
				current.Prepare(jobs); Volatile.Write(ref batch, current);
			}
			try {
				foreach (var worker in workers) if (Volatile.Read(ref worker.Retired) == 0) worker.Wake.Set();
				using (SpineRuntimeProfiler.WaitWorkers.Auto()) {
					SpinWait wait = default(SpinWait);
					while (Stopwatch.GetTimestamp() < deadline) {
						bool done = true;
						for (int i = 0; i < jobs.Count; i++) { var state = jobs[i].JobState; if (state == SpineActorJobState.Queued || state == SpineActorJobState.Running) { done = false; break; } }
						if (done) return;
						wait.SpinOnce();
					}
				}
				// On timeout, jobs that have not started are cancelled. A worker still running its
				// context under the same lease is always marked retired, but a replacement thread
				// is added only while fewer than two have been added over the pool's lifetime.
				for (int i = 0; i < jobs.Count; i++) jobs[i].CancelUnstarted();
				int needed = 0;
				foreach (var worker in workers) {
					var active = Volatile.Read(ref worker.Active);
					if (active != null && active.Lease == Volatile.Read(ref worker.ActiveLease) && active.JobState == SpineActorJobState.Running
						&& Interlocked.Exchange(ref worker.Retired, 1) == 0 && replacements < SpineActorLimits.ReplacementWorkers) { ++replacements; ++needed; }
				}
				while (needed-- > 0) {
					// If a replacement thread cannot be created, no further replacements are
					// tried.
					try { AddWorker(); } catch { return; }
				}
			} finally { current.Close(); Array.Clear(current.Jobs, 0, current.Count); }
		}

		/// <summary>
		/// Runs once. Nulling the batch and waking every worker lets their loops see stopping and
		/// exit; the threads are not joined.
		/// </summary>
		public void Dispose () {
			if (Interlocked.Exchange(ref stopping, 1) != 0) return;
			Volatile.Write(ref batch, null);
			foreach (var worker in workers) try { worker.Wake.Set(); } catch (ObjectDisposedException) { }
		}
	}

	public static class SpineActorScheduler {
		static readonly List<SpineActor> actors = new List<SpineActor>(), prepared = new List<SpineActor>();
		static readonly List<SpineActorContext> jobs = new List<SpineActorContext>(), serialJobs = new List<SpineActorContext>();
		static readonly List<SpineActor> retired = new List<SpineActor>();
		static SpineActorWorkerPool pool;
		static bool installed, updating, workerInitializationFailed;
		/// <summary>
		/// deadlineFrame records which frame frameDeadline belongs to.
		/// </summary>
		static int deadlineFrame = -1;
		static long frameDeadline;
		internal static long ContextBytes, QuarantinedBytes;
		static long workerExecutions;
		static int executingWorkers, peakConcurrentWorkers;

		public static event Action<string> DiagnosticFailure;
		public static long WorkerExecutions { get { return Interlocked.Read(ref workerExecutions); } }
		public static long MainExecutions { get; private set; }
		public static long CommittedSteps { get; private set; }
		public static long FaultedSteps { get; private set; }
		public static long DeadlineFailures { get; private set; }
		public static long ActorFaults { get; private set; }
		internal static void RecordActorFault () { ActorFaults++; }
		public static int RegisteredActors { get { return actors.Count; } }
		// Execution statistics are resettable for diagnostics; QuarantinedBytes is a safety ledger and is not cleared by Reset.
		public static int WorkerCount { get { return pool == null ? 0 : pool.WorkerCount; } }
		public static int PeakConcurrentWorkers { get { return Volatile.Read(ref peakConcurrentWorkers); } }
		/// <summary>
		/// Counts executions and raises the peak by compare-and-swap, never lowering it; with peak
		/// 3 and 4 active, the peak becomes 4.
		/// </summary>
		internal static void WorkerStarted () { Interlocked.Increment(ref workerExecutions); int active = Interlocked.Increment(ref executingWorkers), peak; do { peak = Volatile.Read(ref peakConcurrentWorkers); if (peak >= active) break; } while (Interlocked.CompareExchange(ref peakConcurrentWorkers, active, peak) != peak); }
		internal static void WorkerFinished () { Interlocked.Decrement(ref executingWorkers); }
		static int reportedFaults;
		/// <summary>
		/// Only the first 16 faults since Reset are logged. Each observer is called in its own try,
		/// so one that throws does not stop the rest.
		/// </summary>
		internal static void ReportFault (string failure) {
			if (reportedFaults >= 16) return;
			reportedFaults++;
			string diagnostic = "backend=SpineActor, animationOn=" + RuntimeSettings.UseThreadedAnimation + ", meshOn=" + RuntimeSettings.UseThreadedMeshGeneration + ", workers=" + WorkerCount + ", workerSteps=" + WorkerExecutions + ", mainSteps=" + MainExecutions + ", quarantineBytes=" + QuarantinedBytes + ", reservedBytes=" + SpineAllocationLedger.TotalReservedBytes + ": " + failure;
			UnityEngine.Debug.LogWarning("Spine actor stopped safely: " + diagnostic);
			Action<string> destination = DiagnosticFailure;
			if (destination != null) foreach (Action<string> observer in destination.GetInvocationList()) try { observer(diagnostic); } catch (Exception) { }
		}
		public static bool Enabled { get; private set; }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Reset () {
			if (pool != null) pool.Dispose();
			foreach (var actor in actors.ToArray()) actor.Retire();
			pool = null; actors.Clear(); prepared.Clear(); jobs.Clear(); serialJobs.Clear();
			Enabled = true; installed = false; updating = false; workerInitializationFailed = false; workerExecutions = 0; MainExecutions = 0; CommittedSteps = 0; FaultedSteps = 0; DeadlineFailures = 0; ActorFaults = 0;
			deadlineFrame = -1; peakConcurrentWorkers = Volatile.Read(ref executingWorkers); reportedFaults = 0;
		}

		internal static void Register (SpineActor actor) {
			// The scheduler installs itself into the PlayerLoop lazily, on the first registration.
			if (actors.Count >= SpineActorLimits.Actors) throw new InvalidOperationException("Spine actor count budget exceeded.");
			if (!installed) Install();
			actors.Add(actor);
		}

		internal static void RemoveReleased (SpineActor actor) {
			// During Update the actors list is being iterated, so removal goes through the retired
			// list; Update removes the actor only once TryRelease succeeds.
			if (updating) Retire(actor); else actors.Remove(actor);
		}

		internal static void Retire (SpineActor actor) {
			if (!retired.Contains(actor)) retired.Add(actor);
		}

		static void Install () {
			var root = PlayerLoop.GetCurrentPlayerLoop();
			// Only the PreLateUpdate insertion must succeed; the FixedUpdate result is ignored.
			// Removing Shutdown before adding it keeps a single subscription when Install runs
			// again.
			if (!Insert(ref root, typeof(PreLateUpdate), new PlayerLoopSystem { type = typeof(SpineActorScheduler), updateDelegate = () => Update(false) })) throw new InvalidOperationException("Spine actor PlayerLoop insertion failed.");
			Insert(ref root, typeof(FixedUpdate), new PlayerLoopSystem { type = typeof(SpineActorScheduler), updateDelegate = () => Update(true) });
			PlayerLoop.SetPlayerLoop(root); installed = true;
			Application.quitting -= Shutdown;
			Application.quitting += Shutdown;
		}

		/// <summary>
		/// Searches the PlayerLoop tree depth-first for the parent type and replaces any earlier
		/// scheduler entry under it, so reinstalling never runs Update twice.
		/// </summary>
		static bool Insert (ref PlayerLoopSystem node, Type parent, PlayerLoopSystem item) {
			if (node.type == parent) {
				var list = new List<PlayerLoopSystem>(node.subSystemList);
				list.RemoveAll(system => system.type == typeof(SpineActorScheduler));
				list.Add(item); node.subSystemList = list.ToArray(); return true;
			}
			if (node.subSystemList == null) return false;
			for (int i = 0; i < node.subSystemList.Length; i++) if (Insert(ref node.subSystemList[i], parent, item)) return true;
			return false;
		}

		static void Shutdown () { if (pool != null) pool.Dispose(); }
		/// <summary>
		/// Clamps one less than the processor count into 1 to 16: 8 cores give 7, 32 give 16, 1
		/// gives 1.
		/// </summary>
		internal static int ResolveWorkerCount (int processorCount) { return Math.Max(1, Math.Min(SpineActorLimits.ReplacementWorkers * 8, processorCount - 1)); }

		static void Update (bool fixedPhase) {
			// Guards against reentry, for example a PlayerLoop phase reached again while an update
			// is still running.
			if (updating) return;
			updating = true;
			try {
				for (int i = retired.Count - 1; i >= 0; i--) if (retired[i].TryRelease()) { actors.Remove(retired[i]); retired.RemoveAt(i); }
				prepared.Clear(); jobs.Clear(); serialJobs.Clear();
				// Threading needs both runtime settings. A failed pool creation or dispatch
				// disables workers until Reset.
				bool workers = !workerInitializationFailed && RuntimeSettings.UseThreadedAnimation && RuntimeSettings.UseThreadedMeshGeneration;
				if (workers && pool == null) {
					try { pool = new SpineActorWorkerPool(ResolveWorkerCount(Environment.ProcessorCount)); }
					catch (Exception exception) { ReportFault("Workers unavailable: " + exception.Message); workerInitializationFailed = true; workers = false; }
				}
				// Actors registered during this pass wait for the next one.
				int initialCount = actors.Count;
				for (int i = 0; i < initialCount; i++) {
					var actor = actors[i];
					if (actor.UsesFixedUpdate == fixedPhase && !actor.UsesManualUpdate && actor.Prepare(null, false)) { prepared.Add(actor); if (workers && actor.AllowsWorkers) jobs.Add(actor.Context); else serialJobs.Add(actor.Context); }
				}
				if (prepared.Count == 0) return;
				// Worker jobs run on the main thread instead when no worker is available or the
				// quarantine ledger has reached its limit.
				if (jobs.Count > 0 && workers && pool.HasAvailableWorkers && QuarantinedBytes < SpineActorLimits.QuarantineBytes) {
					// Deadline is frame-global, not per Update phase.
					if (deadlineFrame != Time.frameCount) { deadlineFrame = Time.frameCount; frameDeadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * SpineActorLimits.DeadlineMilliseconds / 1000L; }
					try { pool.Execute(jobs, frameDeadline); }
					catch (Exception exception) { ReportFault("Worker dispatch failed: " + exception.Message); workerInitializationFailed = true; for (int i = 0; i < jobs.Count; i++) jobs[i].CancelUnstarted(); }
				} else {
					foreach (var job in jobs) { job.Execute(false); MainExecutions++; }
				}
				foreach (var job in serialJobs) { job.Execute(false); MainExecutions++; }
				using (SpineRuntimeProfiler.Publication.Auto()) {
					foreach (var actor in prepared) {
						// A failed commit counts as faulted, and also as a deadline failure when
						// its context is still Running on a worker.
						if (actor.Commit()) CommittedSteps++;
						else { FaultedSteps++; if (actor.Context != null && actor.Context.JobState == SpineActorJobState.Running) DeadlineFailures++; }
					}
				}
				// Notifications go out only after every actor has committed, so handlers see the
				// frame's finished state.
				foreach (var actor in prepared) actor.DeliverNotifications();
			} finally {
				updating = false;
			}
		}
	}
}
