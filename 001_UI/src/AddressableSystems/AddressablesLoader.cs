/*
 * Loads and instantiates Addressables content while recording each step as a telemetry diagnostic
 * token, keeps loaded assets in a reference-counted cache shared by the whole program, and runs
 * startup loads that bypass that cache. Public calls in AddressablesLoader go through
 * AssetLoadCache, whose Acquire, CompleteAsync and Settle steps turn one Addressables handle per
 * address into a shared completion that every caller awaits. The static OBJECT_CACHE and
 * _diagnosticGeneration are shared state, and ClearCache advances the generation and retires every
 * cached entry. Each successful LoadAsset or LoadAssetAsync takes one claim that must later be
 * returned with Release(address), including after ClearCache.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Audio;
using Sounds.Scene;
using System.Threading;
namespace AddressableSystems {
    public static class AddressablesLoader {
        /// <summary>
        /// The one cache behind every LoadAsset, LoadAssetAsync and Release call. Its callback
        /// hands a settled handle to Addressables.Release, and the cache reaches that callback at
        /// most once per entry because of the entry's released flag.
        /// </summary>
        private static readonly AssetLoadCache OBJECT_CACHE = new AssetLoadCache(handle => Addressables.Release(handle));
        /// <summary>
        /// The first InstantiateAsync overload passes this position to Addressables for every
        /// instance, with or without a parent.
        /// </summary>
        private static readonly Vector3 CREATION_POS = new Vector3(-500, -500, -500);
        /// <summary>
        /// Stamped on every diagnostic this class begins. ClearCache increments it but stops at
        /// int.MaxValue, so it never wraps to a negative value.
        /// </summary>
        private static int _diagnosticGeneration;

        /// <summary>
        /// Addressablesから非同期でインスタンスを生成するメソッド
        /// AudioSourceのOutputMixerGroupは、IsPlacedInGameによってproduction/developmentで自動で切り替えられます
        /// キャラ選択や特殊な処理は、個別のScriptableObjectから取得してください
        /// </summary>
        public static async UniTask<GameObject> InstantiateAsync(string address, Transform parent = null) {
            // The last argument 2 matches the kind that ResourceKind gives GameObject, so
            // instantiations and GameObject loads carry the same resource kind.
            Telemetry.DiagnosticOperationToken diagnostic = Telemetry.ErrorDiagnostics.BeginContent(
                Telemetry.DiagnosticOperationKind.AssetInstantiate,
                Telemetry.ErrorDiagnostics.Current.id,
                _diagnosticGeneration,
                2);
            try {
                diagnostic = diagnostic.At(Telemetry.DiagnosticStage.HandleIssued);
                AsyncOperationHandle<GameObject> handle;
                // The handle is issued inside the Enter scope of this diagnostic, and the token is
                // moved to HandleIssued before the call.
                using (Telemetry.ErrorDiagnostics.Enter(diagnostic)) {
                    // The condition uses Unity's implicit bool on Transform, so a destroyed parent
                    // takes the no-parent branch just as null does.
                    handle = parent
                        ? Addressables.InstantiateAsync(address, CREATION_POS, Quaternion.identity, parent)
                        : Addressables.InstantiateAsync(address, CREATION_POS, Quaternion.identity);
                }
                diagnostic = ObserveHandle(diagnostic, handle, Telemetry.DiagnosticStage.HandleIssued);
                await handle.Task;
                diagnostic = ObserveHandle(diagnostic, handle, Telemetry.DiagnosticStage.AwaitResumed);

                // On a failed status the handle is released here. The catch below only records the
                // exception and rethrows it, so it does not release again.
                if (handle.Status != AsyncOperationStatus.Succeeded) {
                    Addressables.Release(handle);
                    throw new Exception($"Failed to instantiate asset at address: {address}");
                }

                var go = handle.Result;

                // 生成後にAudioMixerGroupを差し替える
                ReplaceAudioMixerGroupIfNeeded(go);

                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.Complete);
                return go;
            } catch (Exception exception) {
                // Records and rethrows the original exception unchanged. Unlike the cancellable
                // overload, it does not wrap the exception or release an instance that was already
                // created.
                Telemetry.ErrorDiagnostics.RememberException(diagnostic, exception);
                throw;
            }
        }

        /// <summary>
        /// Cancellable variant. It validates input first, instantiates in the parent's local space
        /// with a tracked handle, and releases the handle on every failure or cancellation before
        /// rethrowing.
        /// </summary>
        public static async UniTask<GameObject> InstantiateAsync(
            string address,
            Transform parent,
            CancellationToken cancellationToken) {
            // Checked before any diagnostic or handle exists, so a call whose token is already
            // cancelled leaves nothing to release.
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(address)) {
                throw new ArgumentException("An Addressables address is required.", nameof(address));
            }

            // Starts as default so both catch blocks can pass it to ReleaseInstantiationHandle. A
            // default handle is not valid, so nothing is released when the failure happened before
            // the handle was issued.
            AsyncOperationHandle<GameObject> handle = default;
            Telemetry.DiagnosticOperationToken diagnostic = Telemetry.ErrorDiagnostics.BeginContent(
                Telemetry.DiagnosticOperationKind.AssetInstantiate,
                Telemetry.ErrorDiagnostics.Current.id,
                _diagnosticGeneration,
                2);
            try {
                diagnostic = diagnostic.At(Telemetry.DiagnosticStage.HandleIssued);
                using (Telemetry.ErrorDiagnostics.Enter(diagnostic)) {
                    handle = Addressables.InstantiateAsync(address, parent, instantiateInWorldSpace: false,
                        trackHandle: true);
                }
                diagnostic = ObserveHandle(diagnostic, handle, Telemetry.DiagnosticStage.HandleIssued);

                // If the token is cancelled, the await ends with OperationCanceledException, and
                // the first catch turns that into a release of the handle.
                await handle.ToUniTask(
                    cancellationToken: cancellationToken,
                    timing: PlayerLoopTiming.Update);
                diagnostic = ObserveHandle(diagnostic, handle, Telemetry.DiagnosticStage.AwaitResumed);
                // Checked again after resuming, because the operation can finish in the same frame
                // that the token was cancelled. A cancelled caller therefore never receives an
                // instance; the catch destroys it through ReleaseInstance.
                cancellationToken.ThrowIfCancellationRequested();

                // The Unity bool on Result also rejects a Succeeded handle whose instance is null
                // or already destroyed.
                if (handle.Status != AsyncOperationStatus.Succeeded || !handle.Result) {
                    throw new InvalidOperationException(
                        $"Failed to instantiate asset at address: {address}",
                        handle.OperationException);
                }

                GameObject instance = handle.Result;
                ReplaceAudioMixerGroupIfNeeded(instance);
                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.Complete);
                return instance;
            } catch (OperationCanceledException) {
                // The cancellation path marks CancelRequested, releases the handle, completes the
                // diagnostic as Released and rethrows unwrapped, so callers see a plain
                // cancellation.
                Telemetry.ErrorDiagnostics.Mark(diagnostic.At(Telemetry.DiagnosticStage.CancelRequested));
                ReleaseInstantiationHandle(handle);
                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.Released);
                throw;
            } catch (Exception exception) {
                // The handle state is captured at the current stage at the moment of failure. The
                // exception thrown above for a failed status is caught here too, so the outer
                // InvalidOperationException wraps the inner one.
                Telemetry.ErrorDiagnostics.RememberException(
                    ObserveHandle(diagnostic, handle, diagnostic.stage),
                    exception);
                ReleaseInstantiationHandle(handle);
                Telemetry.ErrorDiagnostics.Mark(diagnostic.At(Telemetry.DiagnosticStage.Released));
                throw new InvalidOperationException($"Failed to instantiate asset at address: {address}",
                    exception);
            }
        }

        /// <summary>
        /// Instances are not held in OBJECT_CACHE, so releasing one never changes the claim count
        /// of a cached load.
        /// </summary>
        public static void ReleaseInstance(GameObject instance) {
            if (!instance) return;

            // Addressables.ReleaseInstanceはUnity標準のDestroyラッパーで、
            // Addressablesで生成されたインスタンスの追跡解除とリソース解放を行う
            Addressables.ReleaseInstance(instance);
        }
        /// <summary>
        /// Convenience overload that cannot be cancelled. It shares the cached entry and claim
        /// rules of the overload below.
        /// </summary>
        public static UniTask<T> LoadAssetAsync<T>(string address) where T : class {
            return LoadAssetAsync<T>(address, CancellationToken.None);
        }

        /// <summary>
        /// Addressablesからプロジェクト全体でシングルトンでキャッシュされたアセットをロードする
        /// </summary>
        public static async UniTask<T> LoadAssetAsync<T>(string address, CancellationToken ct) where T : class {
            // When a boot session is current, the load fails fast once the session is stopped. It
            // also counts as a tracked request until the method returns, because the using scope
            // spans the await.
            Scene.Initializer.BootLoadSession boot = Scene.Initializer.BootLoadSession.Current;
            boot?.ThrowIfStopped();
            using IDisposable request = boot?.TrackRequest();
            // The resource kind comes from ResourceKind; for example, LoadAssetAsync<Sprite> is
            // tagged 6.
            Telemetry.DiagnosticOperationToken diagnostic = Telemetry.ErrorDiagnostics.BeginContent(
                Telemetry.DiagnosticOperationKind.AssetLoad,
                Telemetry.ErrorDiagnostics.Current.id,
                _diagnosticGeneration,
                ResourceKind<T>());
            try {
                // The start lambda and observeCompletion run only for the call that creates the
                // cache entry. A later call for a cached or in-flight address reuses the entry, so
                // its own diagnostic gets no HandleIssued or AwaitResumed mark, and the stored
                // callback keeps updating the first caller's diagnostic.
                T obj = await OBJECT_CACHE.LoadAsync<T>(address, () => {
                    AsyncOperationHandle<T> file;
                    using (Telemetry.ErrorDiagnostics.Enter(diagnostic)) {
                        file = Addressables.LoadAssetAsync<T>(address);
                    }
                    // References is 1 here because a newly created entry starts with its creator's
                    // single claim.
                    diagnostic = ObserveHandle(diagnostic, file, Telemetry.DiagnosticStage.HandleIssued, 1);
                    return file;
                }, prepare: null, observeCompletion: (handle, references) => {
                    diagnostic = ObserveHandle(
                        diagnostic,
                        handle,
                        Telemetry.DiagnosticStage.AwaitResumed,
                        references);
                }, ct: ct);
                // The cache has already counted a claim for this caller. If the boot session
                // stopped or the mixer rebinding throws, that claim is given back before the
                // exception reaches the outer catch, which keeps the count balanced.
                try {
                    boot?.ThrowIfStopped();
                    ReplaceAudioMixerGroupIfNeeded(obj);
                } catch {
                    OBJECT_CACHE.Release(address);
                    throw;
                }
                // On success the caller owns one claim on the address and must balance it with
                // Release(address).
                boot?.RecordLoaded(address);
                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.Complete);
                return obj;
            } catch (OperationCanceledException) {
                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.CancelRequested);
                throw;
            } catch (Exception e) {
                boot?.RecordFailure(address, e);
                // Other failures are recorded on the boot session and wrapped with the address.
                // The synchronous LoadAsset rethrows them unwrapped instead.
                InvalidOperationException failure = new($"Failed to load asset at address: {address}", e);
                Telemetry.ErrorDiagnostics.RememberException(diagnostic, failure);
                throw failure;
            }
        }
        /// <summary>
        /// アドレスと実行時の期待型に一致する資産だけを照合する。読み込みや解放を行わない。
        /// 空のアドレスは偽とし、確認中の取り消しは偽へ変換せず、通常の操作取消しとして伝播させる。
        /// </summary>
        public static async UniTask<bool> HasAssetAsync<T>(
            string address,
            CancellationToken ct = default) where T : class {
            // The token is checked here and again after the lookup, but the await below does not
            // observe it, so a cancellation during the lookup surfaces only once the lookup ends.
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(address)) {
                return false;
            }

            // Location lookup filtered by typeof(T). For example, an address that exists only as a
            // Texture2D, queried with T set to AudioClip, yields no locations and returns false.
            AsyncOperationHandle<System.Collections.Generic.IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation>> handle =
                Addressables.LoadResourceLocationsAsync(address, typeof(T));
            try {
                await handle.Task;
                ct.ThrowIfCancellationRequested();
                return handle.Status == AsyncOperationStatus.Succeeded
                    && handle.Result is { Count: > 0 };
            } finally {
                // The locations handle is released on every path, including a throw after
                // cancellation, so this check never holds Addressables resources.
                Addressables.Release(handle);
            }
        }

        /// <summary>
        /// Addressablesからプロジェクト全体でシングルトンでキャッシュされたアセットを同期的にロードする。
        /// 注意: WebGL環境ではスレッドスリープによる同期待機が許可されていないため、
        /// 必ず事前にロード（Preload）された状態でのみ呼び出し、
        /// 成功時は参照を取得するだけのフローにしてください。
        /// </summary>
        public static T LoadAsset<T>(string address) where T : class {
            // Same session, claim and diagnostic rules as LoadAssetAsync, but it blocks. An entry
            // that has already settled returns at once; otherwise the cache calls
            // WaitForCompletion on the handle.
            Scene.Initializer.BootLoadSession boot = Scene.Initializer.BootLoadSession.Current;
            boot?.ThrowIfStopped();
            using IDisposable request = boot?.TrackRequest();
            Telemetry.DiagnosticOperationToken diagnostic = Telemetry.ErrorDiagnostics.BeginContent(
                Telemetry.DiagnosticOperationKind.AssetLoad,
                Telemetry.ErrorDiagnostics.Current.id,
                _diagnosticGeneration,
                ResourceKind<T>());
            try {
                T obj = OBJECT_CACHE.Load<T>(address, () => {
                    AsyncOperationHandle<T> file;
                    using (Telemetry.ErrorDiagnostics.Enter(diagnostic)) {
                        file = Addressables.LoadAssetAsync<T>(address);
                    }
                    diagnostic = ObserveHandle(diagnostic, file, Telemetry.DiagnosticStage.HandleIssued, 1);
                    return file;
                }, prepare: null);
                // As in the async version, the claim taken by the cache is returned if the boot
                // session stopped or the rebinding threw.
                try {
                    boot?.ThrowIfStopped();
                    ReplaceAudioMixerGroupIfNeeded(obj);
                } catch {
                    OBJECT_CACHE.Release(address);
                    throw;
                }
                boot?.RecordLoaded(address);
                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.Complete);
                return obj;
            } catch (OperationCanceledException) {
                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.CancelRequested);
                throw;
            } catch (Exception e) {
                boot?.RecordFailure(address, e);
                // Rethrown unwrapped, unlike the async overload, so callers see the cache's own
                // exception types.
                Telemetry.ErrorDiagnostics.RememberException(diagnostic, e);
                throw;
            }
        }

        /// <summary>
        /// ロードしたアセットの参照カウントを下げ、ロードし直しを強制する
        /// </summary>
        public static void Release(string address) {
            // Gives back one claim. When the count reaches zero, the entry leaves the cache and
            // its handle is released, either now or after an in-flight load settles. An unknown
            // address is ignored.
            OBJECT_CACHE.Release(address);
        }

        /// <summary>
        /// シーン遷移時などに全キャッシュをクリアしてリソースを解放する
        /// </summary>
        public static void ClearCache() {
            // The generation advances before the Clear mark is built, so the mark and every later
            // diagnostic carry the new value. The mark records how many entries existed before
            // clearing.
            if (_diagnosticGeneration < int.MaxValue) {
                _diagnosticGeneration++;
            }

            Telemetry.ErrorDiagnostics.Mark(Telemetry.ErrorDiagnostics.Begin(
                    Telemetry.DiagnosticDomain.Content,
                    Telemetry.DiagnosticOperationKind.AssetLoad,
                    0,
                    _diagnosticGeneration)
                .At(Telemetry.DiagnosticStage.Clear, 0, OBJECT_CACHE.Count));
            // Retires every entry. Loads still waiting on a retired entry end with
            // OperationCanceledException. Owners still holding claims must still call Release, and
            // those calls reach the retired entries rather than later loads of the same address.
            OBJECT_CACHE.Clear();
        }

        /// <summary>
        /// Exact type comparison, so subclasses and any type not listed map to 0. For example,
        /// ResourceKind&lt;UnityEngine.Object&gt;() is 0.
        /// </summary>
        private static int ResourceKind<T>() {
            if (typeof(T) == typeof(AudioClip)) return 1;
            if (typeof(T) == typeof(GameObject)) return 2;
            if (typeof(T) == typeof(Material)) return 3;
            if (typeof(T) == typeof(Texture2D)) return 4;
            if (typeof(T) == typeof(TextAsset)) return 5;
            if (typeof(T) == typeof(Sprite)) return 6;
            return 0;
        }

        /// <summary>
        /// Flags pack validity into bit 1 and completion into bit 2, and completion counts only
        /// when the handle is valid. A valid finished handle gives 3, a valid pending one gives 1,
        /// and a default handle gives 0 with status -1. References of -1 means the count was not
        /// supplied.
        /// </summary>
        private static Telemetry.DiagnosticOperationToken ObserveHandle(
            Telemetry.DiagnosticOperationToken operation,
            AsyncOperationHandle handle,
            Telemetry.DiagnosticStage stage,
            int references = -1) {
            // Reading the handle or marking telemetry may throw. Any such exception is swallowed,
            // so observing never changes the outcome of a load or instantiation.
            try {
                bool valid = handle.IsValid();
                Telemetry.DiagnosticOperationToken observed = operation.At(
                    stage,
                    (valid ? 1 : 0) | (valid && handle.IsDone ? 2 : 0),
                    references,
                    valid ? (int)handle.Status : -1);
                Telemetry.ErrorDiagnostics.Mark(observed);
                return observed;
            } catch {
                // Preserve the boundary fact without converting it into an asset-load exception.
                return operation.At(stage);
            }
        }

        /// <summary>
        /// An invalid handle needs nothing. A succeeded handle with a live instance is released
        /// through ReleaseInstance, which destroys the instance. A pending or failed handle, or one
        /// whose instance is already destroyed, is released directly.
        /// </summary>
        private static void ReleaseInstantiationHandle(AsyncOperationHandle<GameObject> handle) {
            if (!handle.IsValid()) return;

            if (handle.IsDone &&
                handle.Status == AsyncOperationStatus.Succeeded &&
                handle.Result) {
                // ReleaseInstance destroys and releases together.
                Addressables.ReleaseInstance(handle.Result);
            } else {
                Addressables.Release(handle);
            }
        }

        /// <summary>
        /// Acts only on a GameObject or a Component; other assets such as AudioClip or Material
        /// return at once. When the asset is a loaded prefab, this edits the cached asset that
        /// every owner shares, and it runs again on each load of the same address.
        /// </summary>
        private static void ReplaceAudioMixerGroupIfNeeded<T>(T asset) where T : class {
            if (asset == null) return;

            GameObject targetGo = null;
            if (asset is GameObject go) {
                targetGo = go;
            } else if (asset is Component comp) {
                targetGo = comp.gameObject;
            }

            if (!targetGo) return;

            // Registryから現在の環境に合ったAudioMixerを取得
            var mixer = AudioMixerRegistry.GetAudioMixer();
            if (!mixer) return;

            // このアセットが持っているすべてのAudioSourceを探す
            var sources = targetGo.GetComponentsInChildren<AudioSource>(true);

            // The includeInactive argument of true above means AudioSources on inactive children
            // are rebound too.
            if (sources == null || sources.Length == 0) return;

            foreach (var source in sources) {
                // A source with no output group stays unrouted, and a source whose group name has
                // no match in the current mixer keeps its group. Only the first matching group is
                // used.
                if (!source || !source.outputAudioMixerGroup) continue;

                // 現在セットされているグループ名を取得 (例: "Master_Dev")
                string groupName = source.outputAudioMixerGroup.name;

                // 現在の環境(mixer)の中から、同じ名前のグループを探す
                var matchingGroups = mixer.FindMatchingGroups(groupName);

                if (matchingGroups != null && matchingGroups.Length > 0) {
                    // 一致するグループが見つかれば、置き換える
                    source.outputAudioMixerGroup = matchingGroups[0];
                }
            }
        }
    }

    /// <summary>
    /// Pure lifetime state for runtime addressable assets. It owns cache membership and releases the
    /// AddressableAssets handle exactly once.
    /// </summary>
    internal sealed class AssetLoadCache {
        /// <summary>
        /// Receives each handle whose lifetime has ended. ReleaseHandle swallows and logs any
        /// exception it throws.
        /// </summary>
        private readonly System.Action<AsyncOperationHandle> _release;
        /// <summary>
        /// One entry per address, compared ordinally and so case-sensitively. Each entry records
        /// the exact type it was first loaded as.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(
            StringComparer.Ordinal);
        // Cleared entries whose owners have not released yet; an entry leaves when its count reaches zero.
        private readonly List<Entry> _retired = new List<Entry>();

        internal AssetLoadCache(System.Action<AsyncOperationHandle> release) {
            _release = release;
        }

        /// <summary>
        /// Counts only current entries; retired entries that still have owners are not included.
        /// </summary>
        internal int Count => _entries.Count;
        internal bool Contains(string address) => _entries.ContainsKey(address);

        /// <summary>
        /// Every caller for an address awaits one shared completion. Only the caller that created
        /// the entry starts CompleteAsync, which settles it in the background.
        /// </summary>
        internal async UniTask<T> LoadAsync<T>(string address,
            Func<AsyncOperationHandle> start, Action<object> prepare,
            CancellationToken ct = default, Action<AsyncOperationHandle, int> observeCompletion = null)
            where T : class {
            // Checked before Acquire, so a call whose token is already cancelled takes no claim.
            ct.ThrowIfCancellationRequested();
            Entry entry = Acquire<T>(address, start, observeCompletion, out bool created);
            // If start threw, the entry is already settled with that exception, and Settle returns
            // at once when CompleteAsync reaches it.
            if (created) CompleteAsync(entry, prepare).Forget();
            try {
                // The token does not end this wait early; it is checked only after the shared load
                // settles.
                object loaded = await entry.completion.Task;
                ct.ThrowIfCancellationRequested();
                // An entry retired by Clear while this caller waited is reported as cancellation,
                // even though the load itself succeeded.
                if (entry.retired) throw new OperationCanceledException("Asset cache generation was retired.");
                return (T)loaded;
            } catch {
                ReleaseClaim(entry);
                throw;
            }
        }

        /// <summary>
        /// Blocking variant of LoadAsync that shares the same entries. It waits on the handle
        /// itself when the entry has not settled yet.
        /// </summary>
        internal T Load<T>(string address, Func<AsyncOperationHandle> start, Action<object> prepare)
            where T : class {
            Entry entry = Acquire<T>(address, start, null, out bool created);
            if (created) CompleteAsync(entry, prepare).Forget();
            try {
                if (!entry.settled) {
                    // A synchronous load of an address whose start or settlement is still running
                    // on the stack, for example from inside start or prepare, is rejected rather
                    // than waiting on itself.
                    if (entry.starting || entry.settling) {
                        throw new InvalidOperationException(
                            "A synchronous asset load cannot reenter its own creation or completion.");
                    }
                    Exception failure = null;
                    try {
                        // A WaitForCompletion exception is kept and passed to Settle as the
                        // failure instead of escaping directly.
                        entry.handle.WaitForCompletion();
                    } catch (Exception exception) {
                        failure = exception;
                    }
                    // If the handle is still valid and pending, no result can be produced. The
                    // exception returns this claim, and the background CompleteAsync settles the
                    // entry later.
                    if (!entry.settled && entry.handle.IsValid() && !entry.handle.IsDone) {
                        throw new InvalidOperationException(
                            "Asset operation cannot complete synchronously.",
                            failure);
                    }
                    // Settles on this thread. The CompleteAsync continuation later finds the entry
                    // settled and returns without acting.
                    Settle(entry, prepare, failure);
                }
                // The completion has been set by this point. GetResult returns the asset or
                // rethrows the exception stored by Settle.
                object loaded = entry.completion.Task.GetAwaiter().GetResult();
                if (entry.retired) throw new OperationCanceledException("Asset cache generation was retired.");
                return (T)loaded;
            } catch {
                ReleaseClaim(entry);
                throw;
            }
        }

        /// <summary>
        /// Any exception thrown here happens before a claim is counted, which is why the callers
        /// call Acquire outside their try blocks.
        /// </summary>
        private Entry Acquire<T>(string address, Func<AsyncOperationHandle> start,
            Action<AsyncOperationHandle, int> observeCompletion, out bool created) {
            if (string.IsNullOrWhiteSpace(address)) {
                throw new ArgumentException("An asset address is required.", nameof(address));
            }

            created = false;
            if (_entries.TryGetValue(address, out Entry entry)) {
                // Exact type equality. For example, after "x" is cached as Texture2D, loading "x"
                // as Sprite throws until every claim on the first entry is released.
                if (entry.type != typeof(T)) {
                    throw new InvalidOperationException(
                        $"Asset address '{address}' is already loaded with a different type.");
                }
                // Checked arithmetic, so a count beyond int.MaxValue throws OverflowException
                // instead of wrapping.
                entry.references = checked(entry.references + 1);
                return entry;
            }

            // The entry is added before start runs, so a reentrant call for the same address finds
            // it and sees starting set to true.
            entry = new Entry(address, typeof(T), observeCompletion);
            _entries.Add(address, entry);
            try {
                entry.handle = start();
            } catch (Exception exception) {
                // A throwing start removes the entry and settles it with the exception, but
                // created is still true. The caller then receives the exception through the
                // completion, and its catch returns the claim.
                RemoveIfCurrent(entry);
                entry.settled = true;
                entry.completion.TrySetException(exception);
            } finally {
                entry.starting = false;
            }
            created = true;
            return entry;
        }

        /// <summary>
        /// Runs detached through Forget, so exceptions from the handle are captured and passed to
        /// Settle rather than escaping.
        /// </summary>
        private async UniTask CompleteAsync(Entry entry, Action<object> prepare) {
            Exception failure = null;
            try {
                await entry.handle.ToUniTask();
            } catch (Exception exception) {
                failure = exception;
            }
            Settle(entry, prepare, failure);
        }

        private void Settle(Entry entry, Action<object> prepare, Exception failure) {
            // Both the synchronous path and the background continuation can reach this method. The
            // settled and settling flags let only the first caller proceed.
            if (entry.settled || entry.settling) return;
            entry.settling = true;
            try {
                entry.observeCompletion?.Invoke(entry.handle, entry.references);
            } catch {
                // Observation is telemetry. It must neither break asset settlement nor mask the
                // authoritative AddressableAssets status.
            }
            // A result is accepted only when the handle is valid, done and Succeeded, and the
            // result is non-null, not a destroyed Unity object, and an instance of the type
            // recorded at creation.
            object result = null;
            if (failure == null) {
                try {
                    if (!entry.handle.IsValid()) {
                        throw new InvalidOperationException("Asset handle became invalid before completion.");
                    }
                    if (!entry.handle.IsDone) {
                        throw new InvalidOperationException("Asset operation did not complete synchronously.");
                    }
                    if (entry.handle.Status != AsyncOperationStatus.Succeeded) {
                        throw new InvalidOperationException(
                            $"Failed to load asset at address: {entry.address}",
                            entry.handle.OperationException);
                    }
                    result = entry.handle.Result;
                    if (!(result is UnityEngine.Object unityObject && !unityObject) &&
                        result != null && entry.type.IsInstanceOfType(result)) {
                        // Preserve the authoritative Addressables result type independently of the
                        // caller's generic constraint (which may be UnityEngine.Object).
                    } else {
                        throw new InvalidOperationException(
                            $"Asset result is missing or has the wrong type: {entry.address}");
                    }
                    // Retirement is checked on both sides of prepare, because Clear or a final
                    // Release can retire the entry while prepare runs. This retired failure is
                    // also how an in-flight handle whose claims all ended gets released once it
                    // settles.
                    if (entry.retired) {
                        throw new OperationCanceledException("Asset cache generation was retired.");
                    }
                    prepare?.Invoke(result);
                    if (entry.retired) {
                        throw new OperationCanceledException("Asset cache generation was retired.");
                    }
                } catch (Exception exception) {
                    failure = exception;
                }
            }
            // Set before the completion fires, so continuations that resume immediately see the
            // entry as settled.
            entry.settled = true;
            if (failure != null) {
                // A failed load is not future cache state. Remove it from ownership before waking
                // waiters, while leaving any newly started generation untouched.
                RemoveIfCurrent(entry);
                ReleaseHandle(entry);
                entry.completion.TrySetException(failure);
            } else {
                entry.completion.TrySetResult(result);
            }
        }

        /// <summary>
        /// Ignores null. An address with neither a retired nor a current entry is also ignored.
        /// </summary>
        internal void Release(string address) {
            if (address == null) return;
            // Owners hold only the address, so a cleared entry that still has owners takes the claim
            // back first; a stale owner's release then never reaches a newer load of the address.
            Entry entry = _retired.Find(retired => retired.address == address);
            if (entry == null && !_entries.TryGetValue(address, out entry)) return;
            ReleaseClaim(entry);
        }

        /// <summary>
        /// The count never goes below zero. Only the step that reaches zero retires the entry and
        /// releases or defers its handle.
        /// </summary>
        private void ReleaseClaim(Entry entry) {
            if (entry.references > 0) entry.references--;
            if (entry.references != 0) return;
            // Drops the entry from the retired list once no owner holds it.
            _retired.Remove(entry);

            entry.retired = true;
            RemoveIfCurrent(entry);
            // An in-flight AddressableAssets operation is released once it settles.
            if (entry.settled) ReleaseHandle(entry);
        }

        internal void Clear() {
            // Values are copied and the dictionary emptied before the loop, so a new load of any
            // address during or after Clear starts a new entry.
            List<Entry> entries = new List<Entry>(_entries.Values);
            _entries.Clear();
            foreach (Entry entry in entries) {
                entry.retired = true;
                // Clearing detaches ownership from future loads. Settled handles are released now;
                // in-flight handles are released by their continuation after Addressables settles.
                if (entry.settled) ReleaseHandle(entry);
                // The entry is kept until its owners release it, so their releases reach it.
                if (entry.references > 0) _retired.Add(entry);
            }
        }

        /// <summary>
        /// The reference check keeps a retired or failed entry from removing a newer entry that has
        /// the same address.
        /// </summary>
        private void RemoveIfCurrent(Entry entry) {
            if (_entries.TryGetValue(entry.address, out Entry current) && ReferenceEquals(current, entry)) {
                _entries.Remove(entry.address);
            }
        }

        private void ReleaseHandle(Entry entry) {
            if (entry.released) return;
            // Set before the callback runs, so a release that throws is logged once and never
            // retried.
            entry.released = true;
            try {
                if (entry.handle.IsValid()) _release(entry.handle);
            } catch (Exception exception) {
                UnityEngine.Debug.LogWarning(
                    $"Asset handle cleanup failed ({exception.GetType().Name}).");
            }
        }

        /// <summary>
        /// Per-address load state shared by every caller of that address. The flags move in one
        /// direction, from starting to settling to settled, and are set once to retired and once to
        /// released.
        /// </summary>
        private sealed class Entry {
            internal readonly string address;
            internal readonly Type type;
            internal AsyncOperationHandle handle;
            internal readonly UniTaskCompletionSource<object> completion = new UniTaskCompletionSource<object>();
            internal readonly Action<AsyncOperationHandle, int> observeCompletion;
            /// <summary>
            /// Starts at 1 for the creator's claim; Acquire adds one claim for each later caller.
            /// </summary>
            internal int references = 1;
            /// <summary>
            /// Cleared in Acquire's finally once start returns or throws.
            /// </summary>
            internal bool starting = true;
            internal bool settled;
            internal bool settling;
            internal bool retired;
            internal bool released;

            internal Entry(string address, Type type, Action<AsyncOperationHandle, int> observeCompletion) {
                this.address = address;
                this.type = type;
                this.observeCompletion = observeCompletion;
            }
        }
    }

    /// <summary>
    /// Startup loads that bypass the cache. Each call issues its own Addressables handle and
    /// reports to the current boot session and to telemetry.
    /// </summary>
    internal static class BootAssetOperation {
        /// <summary>
        /// Loads every asset under the label with no per-asset callback. The resource name becomes
        /// "Group: " plus the label, so ResourceId tags the label "Tag" as 101 and the label "Item"
        /// as 102.
        /// </summary>
        internal static UniTask<IList<T>> LoadGroupAsync<T>(string label, CancellationToken ct) {
            return LoadAsync(
                "Group: " + label,
                () => Addressables.LoadAssetsAsync<T>(label, null),
                ownsHandle: true,
                ct);
        }

        internal static async UniTask<T> LoadAsync<T>(string resource,
            Func<AsyncOperationHandle<T>> start, bool ownsHandle, CancellationToken ct) {
            ct.ThrowIfCancellationRequested();
            Scene.Initializer.BootLoadSession boot = Scene.Initializer.BootLoadSession.Current;
            boot?.ThrowIfStopped();
            using IDisposable request = boot?.TrackRequest();
            // Generation 0 is used here instead of AddressablesLoader's generation counter.
            Telemetry.DiagnosticOperationToken diagnostic = Telemetry.ErrorDiagnostics.BeginContent(
                Telemetry.DiagnosticOperationKind.AssetLoad,
                Telemetry.ErrorDiagnostics.Current.id,
                0,
                ResourceId(resource));
            // Starts as default so the finally block skips release when start threw before
            // returning a handle.
            AsyncOperationHandle<T> handle = default;
            // Becomes true only after a result is handed back. A succeeded result therefore keeps
            // its handle alive even when ownsHandle is true.
            bool accepted = false;
            try {
                using (Telemetry.ErrorDiagnostics.Enter(diagnostic)) {
                    handle = start();
                }
                diagnostic = ObserveHandle(diagnostic, handle, Telemetry.DiagnosticStage.HandleIssued);
                // The await does not take the token, so cancellation is noticed only after the
                // operation finishes.
                await ((AsyncOperationHandle)handle).ToUniTask(timing: PlayerLoopTiming.Update);
                diagnostic = ObserveHandle(diagnostic, handle, Telemetry.DiagnosticStage.AwaitResumed);
                // A failed status, an invalid handle or a null result is treated as failure. The
                // operation's exception is attached only while the handle is still valid.
                if (!handle.IsValid() || handle.Status != AsyncOperationStatus.Succeeded || handle.Result is null) {
                    throw new InvalidOperationException(
                        $"Startup asset operation failed: {resource}",
                        handle.IsValid() ? handle.OperationException : null);
                }
                ct.ThrowIfCancellationRequested();
                boot?.ThrowIfStopped();
                T loaded = handle.Result;
                boot?.RecordLoaded(resource);
                accepted = true;
                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.Complete);
                return loaded;
            } catch (OperationCanceledException)
                when (ct.IsCancellationRequested || boot != null && boot.IsStopped) {
                Telemetry.ErrorDiagnostics.Complete(diagnostic, Telemetry.DiagnosticStage.CancelRequested);
                throw;
            } catch (Exception e) {
                boot?.RecordFailure(resource, e);
                Telemetry.ErrorDiagnostics.RememberException(diagnostic, e);
                throw;
            } finally {
                // Releases only a handle this method owns and did not return. Release errors are
                // logged as warnings and never replace the exception already propagating.
                if (ownsHandle && !accepted && handle.IsValid()) {
                    try {
                        Addressables.Release(handle);
                    } catch (Exception exception) {
                        UnityEngine.Debug.LogWarning(
                            $"Startup asset cleanup failed ({exception.GetType().Name}).");
                    }
                }
            }
        }
        /// <summary>
        /// Same flag packing as AddressablesLoader.ObserveHandle, but the reference count is always
        /// reported as -1.
        /// </summary>
        private static Telemetry.DiagnosticOperationToken ObserveHandle<T>(
            Telemetry.DiagnosticOperationToken operation,
            AsyncOperationHandle<T> handle,
            Telemetry.DiagnosticStage stage) {
            try {
                bool valid = handle.IsValid();
                Telemetry.DiagnosticOperationToken observed = operation.At(
                    stage,
                    (valid ? 1 : 0) | (valid && handle.IsDone ? 2 : 0),
                    -1,
                    valid ? (int)handle.Status : -1);
                Telemetry.ErrorDiagnostics.Mark(observed);
                return observed;
            } catch {
                return operation.At(stage);
            }
        }

        /// <summary>
        /// Ordinal comparison, so the check is case-sensitive. Any name starting with
        /// "Localization: " gets 103, and every other name, null included, gets 100.
        /// </summary>
        private static int ResourceId(string resource) {
            if (string.Equals(resource, "Group: Tag", StringComparison.Ordinal)) return 101;
            if (string.Equals(resource, "Group: Item", StringComparison.Ordinal)) return 102;
            if (resource != null && resource.StartsWith("Localization: ", StringComparison.Ordinal)) return 103;
            return 100;
        }
    }
}
