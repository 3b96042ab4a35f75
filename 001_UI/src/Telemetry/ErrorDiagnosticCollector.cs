/*
 * Collects the state attached to error telemetry. Callers Publish environment and context
 * snapshots into a pool of 64 reusable slots, record per-domain history markers, track in-flight
 * content operations and note audio configuration changes. Capture pins the current slot with a
 * reference count and stores a small incident record keyed by sequence. Materialize later copies
 * the pinned slot, recent markers and coverage flags into an error event, and Release unpins it.
 * TryDetail and EnrichIncident attach a budgeted number of detail records, de-duplicated by
 * domain, fingerprint and incident key. Most shared state is guarded by one lock; operation ids
 * and the audio change pair use interlocked operations instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Telemetry {
	internal sealed class ErrorDiagnosticCollector {
		/// <summary>
		/// Bit flags OR-ed into context.coverage to mark which parts of an event are missing or
		/// partial. CoverageBeforePublish (16) is also used as the numeric cap on details and
		/// outcomes.
		/// </summary>
		internal const int CoveragePoolFull = 1 << 0;
		internal const int CoverageHistoryTrimmed = 1 << 1;
		internal const int CoverageOptionalInvalid = 1 << 2;
		internal const int CoverageScreenUnavailable = 1 << 3;
		internal const int CoverageBeforePublish = 1 << 4;
		private readonly string _launchId;
		private long _sequence;
		private long _operationSequence;
		private long _historySequence;
		/// <summary>
		/// Highest history sequence ever overwritten in the ring; any nonzero value marks history
		/// as trimmed.
		/// </summary>
		private long _lastOverwrittenSequence;
		private long _audioChangeSequence;
		/// <summary>
		/// Latest audio change, packed as uptime shifted left by 2 with the reason (1 or 2) in the
		/// low two bits. It is written without the lock.
		/// </summary>
		private long _audioChangePacked;
		private int _outcomes;
		private int _dropped;
		private int _details;
		private int _detailBytes;
		private int _extraDetails;
		private bool _stopped;
		private bool _hasPublished;
		private bool _contentCapacityExceeded;
		private readonly object _gate = new();
		/// <summary>
		/// Pool of published snapshots. A slot whose references are above zero is pinned by a
		/// capture and is not reused by Publish.
		/// </summary>
		private readonly Slot[] _slots = new Slot[64];
		/// <summary>
		/// Per-capture incident records, indexed by sequence modulo 64. A record with sequence 0 is
		/// free.
		/// </summary>
		private readonly IncidentCapture[] _incidentCaptures = new IncidentCapture[64];
		/// <summary>
		/// Marker history for 8 domains, with a 32-entry circular buffer each. Domain d owns
		/// indices d*32 to d*32+31, and _ringNext holds each domain's write position.
		/// </summary>
		private readonly Marker[] _ring = new Marker[8 * 32];
		/// <summary>
		/// In-flight content operations, at most 64 at a time; an entry with id 0 is free.
		/// </summary>
		private readonly DiagnosticOperationToken[] _activeContent = new DiagnosticOperationToken[64];
		private readonly int[] _ringNext = new int[8];
		private readonly bool[] _domainSampled = new bool[8];
		private readonly HashSet<string> _sampledFailures = new(StringComparer.Ordinal);
		private readonly HashSet<long> _sampledIncidents = new();
		private readonly HashSet<long> _failedOperations = new();
		/// <summary>
		/// Slot index of the latest successful Publish, or -1 after a failed Publish or after Stop.
		/// </summary>
		private int _current = -1;
		internal ErrorDiagnosticCollector(string launchId) {
			_launchId = launchId ?? throw new ArgumentNullException(nameof(launchId));
			for(int i = 0; i < _slots.Length; i++) _slots[i] = new Slot();
		}
		/// <summary>
		/// Ids come from an interlocked counter starting at 1, so id 0 stays free to mean no
		/// operation, which the content methods ignore.
		/// </summary>
		internal DiagnosticOperationToken Begin(DiagnosticDomain domain, DiagnosticOperationKind kind, long parentId = 0, int generation = 0, int resourceId = 0, int threadRole = 0) {
			long id = Interlocked.Increment(ref _operationSequence);
			return new(id, domain, kind, DiagnosticStage.Begin, parentId, generation, 0, threadRole, resourceId, 0, -1, -1);
		}
		/// <summary>
		/// Replaces an existing entry with the same id, otherwise takes the first free entry. When
		/// all 64 are in use, the operation is dropped and the overflow flag is set; no method
		/// clears it, so content correlation reports Failed from then on.
		/// </summary>
		internal void TrackContent(DiagnosticOperationToken operation) {
			if(operation.id == 0 || operation.domain != DiagnosticDomain.Content) return;
			lock(_gate) {
				if(_stopped) return;
				int empty = -1;
				for(int i = 0; i < _activeContent.Length; i++) {
					if(_activeContent[i].id == operation.id) {
						_activeContent[i] = operation;
						return;
					} else if(empty < 0 && _activeContent[i].id == 0) {
						empty = i;
					}
				}
				if(empty >= 0) {
					_activeContent[empty] = operation;
					return;
				}
				_contentCapacityExceeded = true;
			}
		}
		/// <summary>
		/// Only refreshes an entry that is already tracked. Unknown ids are ignored, and it still
		/// runs after Stop.
		/// </summary>
		internal void UpdateContent(DiagnosticOperationToken operation) {
			if(operation.id == 0 || operation.domain != DiagnosticDomain.Content) return;
			lock(_gate) {
				for(int i = 0; i < _activeContent.Length; i++) if(_activeContent[i].id == operation.id) {
					_activeContent[i] = operation;
					return;
				}
			}
		}
		/// <summary>
		/// Frees the entry so it can be reused and no longer counts as active at Capture.
		/// </summary>
		internal void FinishContent(DiagnosticOperationToken operation) {
			if(operation.id == 0 || operation.domain != DiagnosticDomain.Content) return;
			lock(_gate) {
				for(int i = 0; i < _activeContent.Length; i++) if(_activeContent[i].id == operation.id) {
					_activeContent[i] = default;
					return;
				}
			}
		}
		internal void ObserveAudioConfigurationChanged(long uptimeMs, bool deviceWasChanged) {
			if(Volatile.Read(ref _stopped)) return;
			// Uptime is clamped to 0..2^61-1 so that shifting left by 2 cannot reach the sign bit.
			// For example, 1000 ms with a device change packs to 4002, which Capture unpacks as
			// 1000 and 2.
			long time = Math.Min(Math.Max(0, uptimeMs), (1L << 61) - 1);
			int reason = deviceWasChanged ? 2 : 1;
			Interlocked.Exchange(ref _audioChangePacked, (time << 2) | (uint)reason);
			// The sequence is bumped after the value is stored, so a nonzero sequence read by
			// Capture means a packed value is already present.
			Interlocked.Increment(ref _audioChangeSequence);
		}
		/// <summary>
		/// Domains outside the 8 ring buffers are ignored.
		/// </summary>
		internal void Mark(long uptimeMs, DiagnosticDomain domain, DiagnosticStage stage, long operationId = 0) {
			int value = (int)domain;
			if(value < 0 || value >= _ringNext.Length) return;
			lock(_gate) {
				if(_stopped) return;
				// For example, domain 2 at write position 5 writes entry 69. After position 31 the
				// mask wraps back to 0, overwriting that domain's oldest marker.
				int next = value * 32 + _ringNext[value];
				// Remembers that history was lost so that Materialize can flag
				// CoverageHistoryTrimmed.
				if(_ring[next].valid) _lastOverwrittenSequence = Math.Max(_lastOverwrittenSequence, _ring[next].sequence);
				_ring[next] = new(uptimeMs, domain, stage, operationId, ++_historySequence);
				_ringNext[value] = (_ringNext[value] + 1) & 31;
			}
		}
		/// <summary>
		/// Copies the snapshot into the first unpinned slot. If all 64 are pinned, it returns false
		/// and clears _current, so later captures report the pool as full.
		/// </summary>
		internal bool Publish(DiagnosticEnvironment environment, DiagnosticContext context, DiagnosticGraphicsIncident graphicsIncident = default) {
			lock(_gate) {
				if(_stopped) return false;
				int next = -1;
				for(int i = 0; i < _slots.Length; i++) if(_slots[i].references == 0) {
					next = i;
					break;
				}
				if(next < 0) {
					_current = -1;
					return false;
				}
				Slot slot = _slots[next];
				slot.CopyFrom(environment, context, graphicsIncident);
				// Set after copying because CopyFrom does not copy the launch id.
				slot.context.launchId = _launchId;
				_current = next;
				_hasPublished = true;
				return true;
			}
		}
		internal DiagnosticCapture Capture(long uptimeMs, DiagnosticOperationToken operation = default) {
			lock(_gate) {
				long sequence = ++_sequence;
				// -1 means stopped or no usable slot, and -2 means nothing has been published yet.
				// Otherwise the current slot is pinned until Release.
				int slot = _stopped ? -1 : !_hasPublished ? -2 : _current;
				if(slot >= 0) _slots[slot].references++;
				// Counts active content operations and keeps the first one as the candidate for
				// content correlation.
				int active = 0;
				DiagnosticOperationToken candidate = default;
				for(int i = 0; i < _activeContent.Length; i++) if(_activeContent[i].id != 0) {
					active++;
					if(active == 1) candidate = _activeContent[i];
				}
				long changes = Interlocked.Read(ref _audioChangeSequence);
				long packed = Interlocked.Read(ref _audioChangePacked);
				// The record is only written if its slot is free. If a capture 64 sequences
				// earlier is still unreleased, this capture gets no record and Materialize marks
				// it CoverageOptionalInvalid.
				int captureSlot = (int)(sequence % _incidentCaptures.Length);
				if(_incidentCaptures[captureSlot].sequence == 0) _incidentCaptures[captureSlot] = new(sequence, candidate, active, _contentCapacityExceeded ? 1 : 0, changes, packed >> 2, (int)(packed & 3));
				return new(slot, sequence, uptimeMs, operation, _historySequence);
			}
		}
		/// <summary>
		/// Each Capture needs one Release. It unpins the slot and frees the incident record only if
		/// the record still belongs to this capture.
		/// </summary>
		internal void Release(DiagnosticCapture capture) {
			lock(_gate) {
				if(capture.slot >= 0 && _slots[capture.slot].references > 0) _slots[capture.slot].references--;
				int slot = (int)(capture.sequence % _incidentCaptures.Length);
				if(_incidentCaptures[slot].sequence == capture.sequence) _incidentCaptures[slot] = default;
			}
		}
		internal void CountDropped() {
			// Saturates at int.MaxValue instead of wrapping.
			lock(_gate) if(_dropped < int.MaxValue) _dropped++;
		}
		/// <summary>
		/// Must run before Release, because it reads the pinned slot and the incident record, which
		/// Release gives up.
		/// </summary>
		internal void Materialize(DiagnosticCapture capture, ErrorTelemetryEventV2 error) {
			lock(_gate) {
				if(capture.slot >= 0) {
					// Clones rather than keeping the slot's objects, which Publish overwrites once
					// the slot is unpinned.
					error.environment = _slots[capture.slot].environment.Clone();
					error.context = _slots[capture.slot].context.Clone();
				} else {
					// Slot -2 (before the first publish) reports Unknown providers and
					// CoverageBeforePublish. Slot -1 (stopped or pool full) reports Failed and
					// CoveragePoolFull.
					DiagnosticProviderStatus status = capture.slot == -2 ? DiagnosticProviderStatus.Unknown : DiagnosticProviderStatus.Failed;
					error.environment = new() {
						osStatus = status,
						graphicsStatus = status,
						driverStatus = status
					};
					error.context = EmptyContext(_launchId);
					error.context.coverage |= capture.slot == -2 ? CoverageBeforePublish : CoveragePoolFull;
				}
				error.context.firstSequence = error.context.lastSequence = capture.sequence;
				error.context.uptimeMs = capture.uptimeMs;
				error.context.dropped = _dropped;
				// Up to 8 markers from the last 60 seconds, limited to those recorded before the
				// capture.
				error.context.markers = ReadMarkers(capture.uptimeMs, 8, capture.historySequence);
				// Set when any ring entry has ever been overwritten, not only when this capture's
				// markers were affected.
				if(_lastOverwrittenSequence > 0 && capture.historySequence > 0) error.context.coverage |= CoverageHistoryTrimmed;
				if(!HasIncidentCapture(capture.sequence)) error.context.coverage |= CoverageOptionalInvalid;
				error.operation = capture.operation.ToContract();
			}
		}
		/// <summary>
		/// Overload for callers without native details: it passes a Disabled detail and no incident
		/// key, so de-duplication falls back to the fingerprint.
		/// </summary>
		internal DiagnosticDetail TryDetail(DiagnosticCapture capture, string fingerprint) => TryDetail(capture, fingerprint, new() { probeStatus = DiagnosticProviderStatus.Disabled }, 0);
		internal DiagnosticDetail TryDetail(DiagnosticCapture capture, string fingerprint, DiagnosticDetail detail, long incidentKey) {
			lock(_gate) {
				// Global budget: at most 16 details and 64 KiB, with each detail counted as a
				// fixed 4096 bytes.
				if(detail == null || _details >= CoverageBeforePublish || _detailBytes >= 64 * 1024) return null;
				// Native kinds 1 to 3 choose the domain, and any other kind uses the captured
				// operation's domain. Values outside the 8 sampled domains count as domain 0.
				DiagnosticDomain domain = detail.nativeKind switch { 1 => DiagnosticDomain.Graphics, 2 => DiagnosticDomain.Content, 3 => DiagnosticDomain.Media, _ => capture.operation.domain };
				int domainValue = (int)domain;
				if(domainValue < 0 || domainValue >= _domainSampled.Length) domainValue = 0;
				// The first detail in each domain is taken regardless of fingerprint. Later ones
				// need one of 8 shared extra allowances and, when no incident key is given, a
				// fingerprint not seen before.
				bool firstInDomain = !_domainSampled[domainValue];
				// A repeated incident key is always rejected, even for the first detail in a
				// domain.
				if(incidentKey != 0 && _sampledIncidents.Contains(incidentKey)) return null;
				if(!firstInDomain) {
					if(_extraDetails >= 8) return null;
					if(incidentKey == 0 && _sampledFailures.Contains(fingerprint)) return null;
				}
				// A detail carries up to 32 markers, compared with 8 on the event itself.
				detail.markers = ReadMarkers(capture.uptimeMs, 32, capture.historySequence);
				int bytes = 4096;
				if(_detailBytes + bytes > 64 * 1024) return null;
				_detailBytes += bytes;
				_details++;
				if(!firstInDomain) _extraDetails++;
				_domainSampled[domainValue] = true;
				_sampledFailures.Add(fingerprint);
				if(incidentKey != 0) _sampledIncidents.Add(incidentKey);
				return detail;
			}
		}
		/// <summary>
		/// Fills the detail's probe fields according to native kind and returns the incident key
		/// TryDetail uses for de-duplication, or 0. It reads the event fields that Materialize
		/// fills in.
		/// </summary>
		internal long EnrichIncident(DiagnosticCapture capture, ErrorTelemetryEventV2 error, DiagnosticDetail detail) {
			if(detail == null) return 0;
			switch(detail.nativeKind) {
				case 1:
					return EnrichGraphicsIncident(capture, error, detail);
				case 2:
					return EnrichContentIncident(capture, error, detail);
				case 3:
					return EnrichAudioIncident(capture, error, detail);
				default:
					detail.probeStatus = DiagnosticProviderStatus.Disabled;
					return 0;
			}
		}
		/// <summary>
		/// Attribution source is 1 when the error already has a content operation. It is 2 when
		/// exactly one content operation was active at capture and tracking had not overflowed;
		/// that operation is then adopted as the error's operation. It is 3 when several were
		/// active, and 0 otherwise.
		/// </summary>
		private long EnrichContentIncident(DiagnosticCapture capture, ErrorTelemetryEventV2 error, DiagnosticDetail detail) {
			bool exists = TryReadIncident(capture.sequence, out IncidentCapture incident);
			int source = 0;
			if(error.operation?.domain == DiagnosticDomain.Content) source = 1;
			else if(exists && incident.activeContentCount == 1
					&& incident.contentCapacityExceeded == 0
					&& incident.contentCandidate.domain == DiagnosticDomain.Content) {
				error.operation = incident.contentCandidate.ToContract();
				source = 2;
			} else if(exists && incident.activeContentCount > 1)
				source = 3;
			detail.probeId = 3;
			// Ready only when the capture's record exists and content tracking never overflowed.
			detail.probeStatus = exists && incident.contentCapacityExceeded == 0 ? DiagnosticProviderStatus.Ready : DiagnosticProviderStatus.Failed;
			// Layout is [1, active count, source]. The leading 1, 2 or 3 tags the content, audio
			// or graphics layout.
			detail.probeValues = [1, exists ? incident.activeContentCount : 0, source];
			DiagnosticOperation operation = error.operation;
			return IncidentKey(DiagnosticIncidentKind.ContentCorrelation, operation?.resourceId ?? 0, operation?.generation ?? 0, source);
		}
		private long EnrichAudioIncident(DiagnosticCapture capture, ErrorTelemetryEventV2 error, DiagnosticDetail detail) {
			bool exists = TryReadIncident(capture.sequence, out IncidentCapture incident);
			bool changed = exists && incident.audioChangeSequence > 0;
			// Milliseconds from the last audio change to the capture, clamped at 0, or -1 when no
			// change was seen. For example, a change at 5000 and a capture at 5750 give 750.
			long delta = changed ? Math.Max(0, capture.uptimeMs - incident.audioChangeUptimeMs) : -1;
			// Uses the fifth audio context value when the array has one, else 0.
			int system = error.context?.audio is { Length: >= 5 } audio ? error.context.audio[4] : 0;
			detail.probeId = 3;
			detail.probeStatus = exists ? DiagnosticProviderStatus.Ready : DiagnosticProviderStatus.Failed;
			detail.probeValues = [2, changed ? incident.audioDeviceWasChanged : 0, delta, changed ? incident.audioChangeSequence : 0, system];
			// The key truncates the change sequence to int.
			return IncidentKey(DiagnosticIncidentKind.AudioTransition, changed ? (int)incident.audioChangeSequence : 0, system, changed ? 1 : 0);
		}
		private long EnrichGraphicsIncident(DiagnosticCapture capture, ErrorTelemetryEventV2 error, DiagnosticDetail detail) {
			// A negative or missing device epoch counts as 0.
			int epoch = Math.Max(0, error.environment?.deviceEpoch ?? 0);
			DiagnosticGraphicsIncident incident = default;
			lock(_gate) {
				// The graphics incident stored by the Publish whose slot this capture pinned.
				// Without a slot it stays default and cannot correlate.
				if(capture.slot >= 0) incident = _slots[capture.slot].graphicsIncident;
			}
			// Correlated only when an incident was recorded and it belongs to the same device
			// epoch as the event's environment.
			bool correlated = incident.sequence > 0 && incident.epoch == epoch;
			detail.probeId = 3;
			detail.probeStatus = correlated ? incident.status : DiagnosticProviderStatus.Unknown;
			detail.probeValues = correlated
				? [3, incident.sequence, incident.epoch, (uint)incident.removedReason, (int)incident.memoryStatus, incident.budgetBand, incident.usageBand, incident.availableBand]
				: [3, 0, epoch, 0, (int)DiagnosticProviderStatus.Unknown, -1, -1, -1];
			return IncidentKey(DiagnosticIncidentKind.GraphicsFault, epoch, correlated ? incident.sequence : 0, correlated ? 1 : 0);
		}
		private static long IncidentKey(DiagnosticIncidentKind kind, int first, int second, int third) {
			HashCode hash = new();
			hash.Add(first);
			hash.Add(second);
			hash.Add(third);
			// The kind goes in the top byte and a 32-bit hash of the three values in the low bits.
			// The uint cast keeps a negative hash from sign-extending over the kind.
			// System.HashCode is seeded per process, so keys only compare within one run.
			return ((long)kind << 56) | (uint)hash.ToHashCode();
		}
		/// <summary>
		/// The caller must already hold _gate.
		/// </summary>
		private bool HasIncidentCapture(long sequence) {
			int slot = (int)(sequence % _incidentCaptures.Length);
			return _incidentCaptures[slot].sequence == sequence;
		}
		/// <summary>
		/// Returns false when the record was never written or has since been released.
		/// </summary>
		private bool TryReadIncident(long sequence, out IncidentCapture incident) {
			lock(_gate) {
				int slot = (int)(sequence % _incidentCaptures.Length);
				incident = _incidentCaptures[slot];
				return incident.sequence == sequence;
			}
		}
		/// <summary>
		/// After Stop, captures use slot -1 and most recording methods return early; no method
		/// clears the flag.
		/// </summary>
		internal void Stop() { lock(_gate) { _stopped = true; _current = -1; } }
		/// <summary>
		/// Keeps at most 64 failed operation ids; further ids are ignored.
		/// </summary>
		internal void RememberFailure(DiagnosticOperationToken operation) {
			if(operation.id == 0) return;
			lock(_gate) if(!_stopped && _failedOperations.Count < 64) _failedOperations.Add(operation.id);
		}
		/// <summary>
		/// Returns true once for each id that RememberFailure stored, until 16 outcomes have been
		/// granted in total.
		/// </summary>
		internal bool TryFinishFailure(DiagnosticOperationToken operation) {
			lock(_gate) {
				if(_stopped || _outcomes >= CoverageBeforePublish || !_failedOperations.Remove(operation.id)) return false;
				_outcomes++;
				return true;
			}
		}
		/// <summary>
		/// Placeholder context whose array sizes (screen 9, audio 5, video 4, memory 4, font 10)
		/// CopyFrom relies on.
		/// </summary>
		internal static DiagnosticContext EmptyContext(string launchId) => new() { launchId = launchId, screen = [-1, -1, -1, -1, -1, -1, -1, -1, 0], audio = new int[5], video = new int[4], memory = [0, -1, -1, 0], font = new int[10], markers = [] };
		/// <summary>
		/// Keeps the newest `maximum` markers by sequence in a list sorted newest-first, then
		/// reverses it so the result is oldest-first. Each entry is [uptime, domain, stage,
		/// operation id].
		/// </summary>
		private long[][] ReadMarkers(long nowMs, int maximum, long historySequence) {
			List<Marker> selected = new(maximum);
			foreach(Marker marker in _ring) {
				// Skips free entries, markers recorded after the capture, markers timestamped
				// after nowMs, and markers more than 60000 ms older than nowMs.
				if(!marker.valid || marker.sequence > historySequence || marker.uptimeMs > nowMs || nowMs - marker.uptimeMs > 60000) continue;
				int index = 0;
				while(index < selected.Count && selected[index].sequence > marker.sequence) index++;
				// The marker is older than everything kept in a full list, so it cannot make the
				// cut.
				if(index >= maximum) continue;
				selected.Insert(index, marker);
				if(selected.Count > maximum) selected.RemoveAt(maximum);
			}
			long[][] markers = new long[selected.Count][];
			for(int i = 0; i < selected.Count; i++) {
				Marker marker = selected[selected.Count - 1 - i];
				markers[i] = [marker.uptimeMs, (int)marker.domain, (int)marker.stage, marker.operationId];
			}
			return markers;
		}
		/// <summary>
		/// Reusable snapshot holder. Its environment and context are allocated once and overwritten
		/// in place.
		/// </summary>
		private sealed class Slot {
			/// <summary>
			/// Number of unreleased captures pinning this slot.
			/// </summary>
			internal int references = 0;
			internal readonly DiagnosticEnvironment environment = new();
			internal DiagnosticGraphicsIncident graphicsIncident;
			internal readonly DiagnosticContext context = ErrorDiagnosticCollector.EmptyContext(null);
			/// <summary>
			/// Reused driver version buffer, so the slot's environment never points at the caller's
			/// array.
			/// </summary>
			private readonly int[] _driver = new int[4];
			internal void CopyFrom(DiagnosticEnvironment source, DiagnosticContext state, DiagnosticGraphicsIncident incident) {
				environment.collector = source.collector;
				environment.steamBuildId = source.steamBuildId;
				environment.manifestId = source.manifestId;
				environment.platform = source.platform;
				environment.osStatus = source.osStatus;
				environment.osMajor = source.osMajor;
				environment.osMinor = source.osMinor;
				environment.osBuild = source.osBuild;
				environment.architecture = source.architecture;
				environment.backend = source.backend;
				environment.ramBand = source.ramBand;
				environment.graphicsMemoryBand = source.graphicsMemoryBand;
				environment.graphicsStatus = source.graphicsStatus;
				environment.graphicsApi = source.graphicsApi;
				environment.featureLevel = source.featureLevel;
				environment.vendorId = source.vendorId;
				environment.deviceId = source.deviceId;
				environment.deviceEpoch = source.deviceEpoch;
				environment.driverStatus = source.driverStatus;
				environment.driverSource = source.driverSource;
				// Copies exactly 4 entries, so a non-null driverVersion must have at least 4.
				if(source.driverVersion != null) Array.Copy(source.driverVersion, _driver, _driver.Length);
				environment.driverVersion = source.driverVersion == null ? null : _driver;
				context.observedMs = state.observedMs;
				context.phase = state.phase;
				context.locale = state.locale;
				context.focus = state.focus;
				context.pause = state.pause;
				context.coverage = state.coverage;
				context.memoryObservedMs = state.memoryObservedMs;
				// Source arrays must be at least as long as the slot's: 9, 5, 4, 4 and 10 entries.
				Array.Copy(state.screen, context.screen, context.screen.Length);
				Array.Copy(state.audio, context.audio, context.audio.Length);
				Array.Copy(state.video, context.video, context.video.Length);
				Array.Copy(state.memory, context.memory, context.memory.Length);
				Array.Copy(state.font, context.font, context.font.Length);
				graphicsIncident = incident;
			}
		}
		/// <summary>
		/// State taken at Capture for later enrichment. Sequence 0 marks a free record, since
		/// capture sequences start at 1.
		/// </summary>
		private readonly struct IncidentCapture {
			internal readonly long sequence;
			internal readonly DiagnosticOperationToken contentCandidate;
			internal readonly int activeContentCount;
			internal readonly int contentCapacityExceeded;
			internal readonly long audioChangeSequence;
			internal readonly long audioChangeUptimeMs;
			internal readonly int audioDeviceWasChanged;
			internal IncidentCapture(long sequence, DiagnosticOperationToken contentCandidate, int activeContentCount, int contentCapacityExceeded, long audioChangeSequence, long audioChangeUptimeMs, int audioDeviceWasChanged) {
				this.sequence = sequence;
				this.contentCandidate = contentCandidate;
				this.activeContentCount = activeContentCount;
				this.contentCapacityExceeded = contentCapacityExceeded;
				this.audioChangeSequence = audioChangeSequence;
				this.audioChangeUptimeMs = audioChangeUptimeMs;
				this.audioDeviceWasChanged = audioDeviceWasChanged;
			}
		}
		/// <summary>
		/// A default entry has valid set to false, which marks ring positions that were never
		/// written.
		/// </summary>
		private readonly struct Marker {
			internal readonly bool valid;
			internal readonly long uptimeMs;
			internal readonly long operationId;
			internal readonly long sequence;
			internal readonly DiagnosticDomain domain;
			internal readonly DiagnosticStage stage;
			internal Marker(long uptimeMs, DiagnosticDomain domain, DiagnosticStage stage, long operationId, long sequence) {
				valid = true;
				this.uptimeMs = uptimeMs;
				this.domain = domain;
				this.stage = stage;
				this.operationId = operationId;
				this.sequence = sequence;
			}
		}
	}
}
