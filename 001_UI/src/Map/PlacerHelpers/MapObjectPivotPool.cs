/*
 * Hands out and takes back GameObject instances keyed by an address string, reusing instances
 * popped from a per-address stack before creating new ones, either through AddressablesLoader or
 * by instantiating an already loaded prefab. Four dictionaries share the bookkeeping: the pooled
 * stacks, each instance's address, whether it is released through Addressables or destroyed, and a
 * snapshot of its child transforms taken when it was created. Every rent ends in PrepareForRent,
 * which starts a MapObjectPoolLease and resets children to their snapshot. Return only pools an
 * instance whose lease ends, so a second Return of the same rent is ignored. Clear bumps a
 * generation number that diagnostics use to spot async rents finishing after a clear.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Telemetry;
using UnityEngine;

namespace Map.PlacerHelpers
{
    public sealed class MapObjectPivotPool
    {
        /// <summary>
        /// Idle instances per address; entries may have been destroyed while pooled, and the rent
        /// loops skip those.
        /// </summary>
        private readonly Dictionary<string, Stack<GameObject>> _poolByAddress = new();
        /// <summary>
        /// Address an instance was created for; Return destroys instances missing here instead of
        /// pooling them.
        /// </summary>
        private readonly Dictionary<GameObject, string> _addressByInstance = new();
        /// <summary>
        /// True for instances made by AddressablesLoader, which are freed with ReleaseInstance;
        /// false ones are freed with Object.Destroy.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _isAddressablesInstanceByInstance = new();
        /// <summary>
        /// Local poses of every descendant transform, recorded when the instance was created and
        /// restored on each rent.
        /// </summary>
        private readonly Dictionary<GameObject, LocalTransformPose[]> _initialChildPosesByInstance = new();
        /// <summary>
        /// Incremented by Clear and stamped on diagnostic tokens, so a rent that started before a
        /// clear can be told apart after its await.
        /// </summary>
        private int _diagnosticGeneration;
        /// <summary>
        /// Number of RentAsync calls currently running, updated with Interlocked; it only feeds
        /// diagnostics.
        /// </summary>
        private int _diagnosticRents;

        /// <summary>
        /// Rents an instance for the address, preferring a pooled one and otherwise awaiting an
        /// Addressables instantiation under parent; the result is always inactive, so the caller
        /// must activate it.
        /// </summary>
        public async UniTask<GameObject> RentAsync(
            string address,
            Transform parent)
        {
            // A count above 1 means another RentAsync is still running, for example two rents
            // started in the same frame, and marks the token ConcurrentExecution.
            var activeRents = Interlocked.Increment(ref _diagnosticRents);
            var asyncDiagnostics = ErrorDiagnostics.Begin(
                    DiagnosticDomain.Placement,
                    DiagnosticOperationKind.PivotRent,
                    ErrorDiagnostics.Current.id,
                    _diagnosticGeneration)
                .At(DiagnosticStage.HandleIssued,
                    activeRents > 1
                        ? DiagnosticFlags.ConcurrentExecution
                        : DiagnosticFlags.None);
            try
            {
                if (_poolByAddress.TryGetValue(address, out var stack))
                {
                    while (stack.Count > 0)
                    {
                        asyncDiagnostics = asyncDiagnostics.At(DiagnosticStage.Rent,
                            asyncDiagnostics.flags,
                            stack.Count);
                        using var poolDiagnosticScope = ErrorDiagnostics.Enter(asyncDiagnostics);
                        var candidate = stack.Pop();
                        // Unity's overloaded bool is false for destroyed objects, so a destroyed
                        // pooled instance is dropped and the next one is tried.
                        if (!candidate)
                        {
                            continue;
                        }

                        PrepareForRent(candidate, parent);
                        ErrorDiagnostics.Complete(asyncDiagnostics);
                        return candidate;
                    }
                }

                // The task is started inside the diagnostic scope but awaited outside it, so the
                // scope is not held across the await.
                UniTask<GameObject> instantiateTask;
                using (ErrorDiagnostics.Enter(asyncDiagnostics))
                {
                    instantiateTask =
                        AddressablesLoader.InstantiateAsync(address, parent);
                }

                var instance = await instantiateTask;

                // If Clear ran during the await, the generations differ and StaleTaskSuppressed is
                // added to the flags; the instance is still registered and returned.
                asyncDiagnostics = asyncDiagnostics.At(DiagnosticStage.AwaitResumed,
                    asyncDiagnostics.flags |
                    (_diagnosticGeneration != asyncDiagnostics.generation
                        ? DiagnosticFlags.StaleTaskSuppressed
                        : DiagnosticFlags.None));
                using (ErrorDiagnostics.Enter(asyncDiagnostics))
                {
                    // Only fresh instances are registered here; pooled ones already carry their
                    // address, flag and pose records.
                    _addressByInstance[instance] = address;
                    _isAddressablesInstanceByInstance[instance] = true;
                    CacheInitialChildPoses(instance);
                    PrepareForRent(instance, parent);
                    ErrorDiagnostics.Complete(asyncDiagnostics);
                    return instance;
                }
            }
            catch (Exception exception)
            {
                ErrorDiagnostics.RememberException(asyncDiagnostics, exception);
                throw;
            }
            finally
            {
                // Runs on success and on exception alike, so the running count drops back even
                // when instantiation throws.
                Interlocked.Decrement(ref _diagnosticRents);
            }
        }

        /// <summary>
        /// 이미 로드된 prefab으로 인스턴스를 빌려준다.
        /// 같은 주소의 풀에 남은 인스턴스가 있으면 재사용하고, 없으면 prefab을 Instantiate한다.
        /// 이렇게 만든 인스턴스는 Addressable 인스턴스가 아니므로 정리 시 Destroy된다.
        /// </summary>
        public GameObject RentLoadedPrefab(
            string address,
            GameObject prefab,
            Transform parent)
        {
            var diagnosticToken = ErrorDiagnostics.Begin(
                    DiagnosticDomain.Placement,
                    DiagnosticOperationKind.PivotRent,
                    ErrorDiagnostics.Current.id,
                    _diagnosticGeneration)
                .At(DiagnosticStage.Rent);
            using var diagnosticScope =
                ErrorDiagnostics.Enter(diagnosticToken);
            try
            {
                if (_poolByAddress.TryGetValue(address, out var stack))
                {
                    while (stack.Count > 0)
                    {
                        var candidate = stack.Pop();
                        if (!candidate)
                        {
                            continue;
                        }

                        PrepareForRent(candidate, parent);
                        return candidate;
                    }
                }

                // A new instance is made only when the stack is missing or empty after skipping
                // destroyed entries; it is marked non-Addressables, so later cleanup destroys it.
                var instance =
                    UnityEngine.Object.Instantiate(prefab, parent);
                _addressByInstance[instance] = address;
                _isAddressablesInstanceByInstance[instance] = false;
                CacheInitialChildPoses(instance);
                PrepareForRent(instance, parent);
                return instance;
            }
            catch (Exception exception)
            {
                ErrorDiagnostics.RememberException(diagnosticToken,
                    exception);
                throw;
            }
        }

        /// <summary>
        /// Shared last step of every rent: deactivates, starts a new lease generation, moves under
        /// parent and resets children to their recorded poses.
        /// </summary>
        private void PrepareForRent(GameObject instance, Transform parent)
        {
            // Deactivating first means the instance comes back inactive whatever state it was
            // pooled or created in.
            instance.SetActive(false);
            var lease = GetOrAddLease(instance);
            lease.BeginRent();
            var diagnosticToken = ErrorDiagnostics.Current;
            // Records whether the lease now reports rented, with the lease generation as the
            // count.
            ErrorDiagnostics.Mark(diagnosticToken.At(DiagnosticStage.Rent,
                lease.IsRented ? DiagnosticFlags.Success : DiagnosticFlags.Failure,
                newCount: lease.Generation));
            // With worldPositionStays false the root keeps its local position, rotation and scale
            // values under the new parent.
            instance.transform.SetParent(parent, false);
            // Only descendants are restored; the root's own pose is left to the caller.
            RestoreInitialChildPoses(instance);
        }

        /// <summary>
        /// The snapshot is taken once per instance; a destroyed or already recorded instance is
        /// skipped.
        /// </summary>
        private void CacheInitialChildPoses(GameObject instance)
        {
            if (!instance ||
                _initialChildPosesByInstance.ContainsKey(instance))
            {
                return;
            }

            var rootTransform = instance.transform;
            // Includes inactive descendants and the root itself, e.g. a root with three
            // descendants yields four transforms.
            var transforms =
                instance.GetComponentsInChildren<Transform>(true);
            // One slot fewer than the transforms because the root is skipped, so the three
            // descendants above fill three poses.
            var poses = new LocalTransformPose[transforms.Length - 1];
            var writeIndex = 0;
            for (var i = 0; i < transforms.Length; ++i)
            {
                if (transforms[i] == rootTransform)
                {
                    continue;
                }

                poses[writeIndex++] = new LocalTransformPose(transforms[i]);
            }

            _initialChildPosesByInstance[instance] = poses;
        }

        /// <summary>
        /// An instance without a record, such as one rented again after Clear dropped the records,
        /// keeps whatever child poses it has.
        /// </summary>
        private void RestoreInitialChildPoses(GameObject instance)
        {
            if (!_initialChildPosesByInstance.TryGetValue(instance,
                    out var poses))
            {
                return;
            }

            for (var i = 0; i < poses.Length; ++i)
            {
                poses[i].Restore();
            }
        }

        /// <summary>
        /// Creates count Addressables instances with no parent and pushes them into the pool; a
        /// count of zero or less does nothing.
        /// </summary>
        public async UniTask PrewarmAsync(
            string address,
            int count)
        {
            if (count <= 0)
            {
                return;
            }

            for (var i = 0; i < count; ++i)
            {
                var instance = await AddressablesLoader.InstantiateAsync(
                    address,
                    null);
                _addressByInstance[instance] = address;
                _isAddressablesInstanceByInstance[instance] = true;
                CacheInitialChildPoses(instance);
                instance.SetActive(false);
                // Return pools only instances whose lease ends, so a lease is started here for the
                // following Return to end before pushing the instance.
                GetOrAddLease(instance).BeginRent();
                Return(instance);
            }
        }

        /// <summary>
        /// Takes an instance back into its address stack; unregistered instances are destroyed, and
        /// instances whose lease is not rented are left as they are.
        /// </summary>
        public void Return(GameObject instance)
        {
            var diagnosticToken = ErrorDiagnostics.Begin(
                    DiagnosticDomain.Placement,
                    DiagnosticOperationKind.PivotRent,
                    generation: _diagnosticGeneration)
                .At(DiagnosticStage.Return);
            using var diagnosticScope =
                ErrorDiagnostics.Enter(diagnosticToken);
            try
            {
                // Destroyed instances are ignored.
                if (!instance || !instance.transform)
                {
                    return;
                }

                // An instance this pool never registered, or one removed by DiscardRent, is
                // destroyed rather than pooled.
                if (!_addressByInstance.TryGetValue(instance, out var address))
                {
                    _isAddressablesInstanceByInstance.Remove(instance);
                    _initialChildPosesByInstance.Remove(instance);
                    UnityEngine.Object.Destroy(instance);
                    return;
                }

                var lease = GetOrAddLease(instance);
                ErrorDiagnostics.Mark(diagnosticToken.At(DiagnosticStage.Return,
                    lease.IsRented ? DiagnosticFlags.Success : DiagnosticFlags.Failure,
                    newCount: lease.Generation));
                // A second Return for the same rent finds the lease already ended and stops here,
                // so an instance is not pushed twice.
                if (!lease.TryEndRent())
                {
                    return;
                }

                instance.SetActive(false);
                // Unparenting means a pooled instance is not destroyed along with the object it
                // was last placed under.
                instance.transform.SetParent(null, false);

                if (!_poolByAddress.TryGetValue(address,
                        out var stack))
                {
                    // Stacks are created on the first Return for an address, including the first
                    // one after Clear.
                    stack = new Stack<GameObject>();
                    _poolByAddress[address] = stack;
                }

                stack.Push(instance);
            }
            catch (Exception exception)
            {
                ErrorDiagnostics.RememberException(diagnosticToken, exception);
                throw;
            }
        }

        /// <summary>
        /// Ends the rent and frees the instance for good instead of pooling it, dropping all its
        /// records; unregistered or unrented instances are ignored.
        /// </summary>
        public void DiscardRent(GameObject instance)
        {
            if (!instance || !_addressByInstance.ContainsKey(instance))
            {
                return;
            }

            if (!GetOrAddLease(instance).TryEndRent())
            {
                return;
            }

            _addressByInstance.Remove(instance);
            // A missing flag counts as false, so such an instance is destroyed rather than
            // released.
            var isAddressablesInstance =
                _isAddressablesInstanceByInstance.TryGetValue(instance,
                    out var tracked) && tracked;
            _isAddressablesInstanceByInstance.Remove(instance);
            _initialChildPosesByInstance.Remove(instance);

            if (isAddressablesInstance)
            {
                AddressablesLoader.ReleaseInstance(instance);
            }
            else
            {
                UnityEngine.Object.Destroy(instance);
            }
        }

        /// <summary>
        /// Only pooled instances are released or destroyed; currently rented ones stay alive, lose
        /// their pose records but keep their origin records, and are later destroyed by Return.
        /// </summary>
        public void Clear()
        {
            // The cap keeps the increment from overflowing past int.MaxValue.
            if (_diagnosticGeneration < int.MaxValue)
            {
                ++_diagnosticGeneration;
            }

            var diagnosticToken = ErrorDiagnostics.Begin(
                    DiagnosticDomain.Placement,
                    DiagnosticOperationKind.PivotRent,
                    generation: _diagnosticGeneration)
                .At(DiagnosticStage.Clear, newCount: _addressByInstance.Count);
            using var diagnosticScope =
                ErrorDiagnostics.Enter(diagnosticToken);
            try
            {
                // Pooled instances are never rented, so each one is released or destroyed here
                // together with its records.
                foreach (var stack in _poolByAddress.Values)
                {
                    while (stack.Count > 0)
                    {
                        var instance = stack.Pop();
                        if (!instance)
                        {
                            continue;
                        }

                        _addressByInstance.Remove(instance);
                        if (_isAddressablesInstanceByInstance.TryGetValue(
                                instance,
                                out var isAddressablesInstance) &&
                            isAddressablesInstance)
                        {
                            AddressablesLoader.ReleaseInstance(instance);
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(instance);
                        }

                        _isAddressablesInstanceByInstance.Remove(instance);
                        _initialChildPosesByInstance.Remove(instance);
                    }
                }

                // _addressByInstance is not cleared, so rented instances can still be returned,
                // which pools them under their address.
                // Their Addressables flags stay too, so they are later released, not destroyed.
                _poolByAddress.Clear();
                _initialChildPosesByInstance.Clear();
            }
            catch (Exception exception)
            {
                ErrorDiagnostics.RememberException(diagnosticToken, exception);
                throw;
            }
        }

        /// <summary>
        /// Adds the lease component on first use, so a prefab does not need to carry one.
        /// </summary>
        private static MapObjectPoolLease GetOrAddLease(GameObject instance)
        {
            if (!instance.TryGetComponent<MapObjectPoolLease>(out var lease))
            {
                lease = instance.AddComponent<MapObjectPoolLease>();
            }

            return lease;
        }

        /// <summary>
        /// Local position, rotation and scale of one transform, captured at construction and
        /// written back by Restore.
        /// </summary>
        private readonly struct LocalTransformPose
        {
            private readonly Transform _transform;
            private readonly Vector3 _localPosition;
            private readonly Quaternion _localRotation;
            private readonly Vector3 _localScale;

            public LocalTransformPose(Transform transform)
            {
                _transform = transform;
                _localPosition = transform.localPosition;
                _localRotation = transform.localRotation;
                _localScale = transform.localScale;
            }

            public void Restore()
            {
                // Skips transforms destroyed since the snapshot was taken.
                if (!_transform)
                {
                    return;
                }

                _transform.SetLocalPositionAndRotation(_localPosition,
                    _localRotation);
                _transform.localScale = _localScale;
            }
        }
    }
}
