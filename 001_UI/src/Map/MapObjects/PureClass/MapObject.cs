/*
 * Wraps a scene GameObject (the pivot) as a map object. It holds the object's name key, lazy icon
 * and description providers, its current grid address, a discovered flag, and a removal lifecycle.
 * The constructor records the pivot's MapObjectPoolLease and that lease's generation. IsLeaseValid
 * compares against that snapshot later, so a wrapper whose pivot has since been re-leased stops
 * acting on it. Removal goes through TryRemovePivot, which blocks re-entry, runs a hook, notifies
 * the removal registration, and passes the pivot to a pool-return or destroy callback. Discovery
 * flips the flag once and tweens the tint of its color targets from dark to white through
 * MapObjectDiscoveryEffect.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using Map.MapObjects.Mono;
using Map.PlacerHelpers;
using Pact.Pacts.WandPacts;
using Utility.SaveData;
using BaseSystem;

namespace Map.MapObjects.PureClass
{
    public abstract class MapObject
    {
        readonly string _name;
        readonly Func<Sprite> _getSprite;
        Func<string> _getDesc;
        public readonly GameObject pivot;

        private ChildGrid _address;
        private string _addressString;
        private bool _isFound;
        private MapObjectDiscoveryEffect _discoveryEffect;
        private bool _isReleased;
        private readonly MapObjectPoolLease _poolLease;
        /// <summary>
        /// Lease generation captured at construction, or 0 when the pivot has no lease component.
        /// </summary>
        private readonly int _poolLeaseGeneration;
        private Action<GameObject> _returnToPool;
        private RemovedNotifier.Registration _removalRegistration;
        private bool _isRemoving;

        public string GetNameKey()
        {
            return _name;
        }

        public Transform Transform { get; private set; }

        public virtual Sprite GetIcon()
        {
            return _getSprite?.Invoke();
        }

        protected string GetDesc()
        {
            return _getDesc();
        }

        protected void SetDescFunc(Func<string> getDesc)
        {
            _getDesc = getDesc;
        }

        public bool IsFound()
        {
            return _isFound;
        }

        public bool IsReleased => _isReleased;
        /// <summary>
        /// The lease check uses Unity's object truthiness, so a missing or destroyed lease
        /// component leaves only the released flag deciding validity.
        /// </summary>
        public bool IsLeaseValid => !_isReleased && (!_poolLease ||
                                                      _poolLease.IsValid(_poolLeaseGeneration));

        public virtual void FindThisObject()
        {
            // Repeated calls do nothing, and a released or stale wrapper can neither reveal nor
            // report a discovery.
            if (_isFound || !IsLeaseValid)
                return;

            _isFound = true;
            _discoveryEffect?.Reveal();
            EncyclopediaDiscoveryService.MapObject(this);
        }

        protected void InitializeDiscoveryEffect(
            params IMapObjectDiscoveryColorTarget[] colorTargets)
        {
            // Only the first call creates the effect. It starts from the current found state, so
            // an object that is already found is tinted full white straight away.
            _discoveryEffect ??= new MapObjectDiscoveryEffect(
                pivot, _isFound, colorTargets);
        }

        protected MapObject(MapObjectParameters parameters)
        {
            _name = parameters.Name;
            pivot= parameters.Pivot;
            // The pivot GameObject is renamed to the name key.
            pivot.name = _name;
            _getSprite = parameters.GetSprite;
            _getDesc = parameters.GetDesc;

            Transform = pivot.transform;
            _poolLease = pivot.GetComponent<MapObjectPoolLease>();
            _poolLeaseGeneration = _poolLease ? _poolLease.Generation : 0;
        }

        public void MoveToGrid(ChildGrid moveTo)
        {
            _address = moveTo;
            var moveToPos = moveTo.WorldPosition;
            Transform.position = moveToPos;
        }

        public ChildGrid GetAddressGrid()
        {
            return _address;
        }

        /// <summary>
        /// After this, IsLeaseValid is false, so FindThisObject and TryRemovePivot both become
        /// no-ops for this wrapper.
        /// </summary>
        public virtual void OnPivotDestruction()
        {
            _discoveryEffect?.Stop();
            _isReleased = true;
        }

        /// <summary>
        /// Removal needs a live pivot, a valid lease, no removal in progress, and a registration
        /// that has not already been notified.
        /// </summary>
        internal bool CanRemovePivot =>
            pivot && IsLeaseValid && !_isRemoving &&
            _removalRegistration?.IsNotified != true;

        internal void SetRemovalRegistration(
            RemovedNotifier.Registration registration)
        {
            _removalRegistration = registration;
        }

        /// <summary>
        /// Returns false when removal is not allowed. _isRemoving is set before any callback runs,
        /// so a nested call from beforeRemoval or the notification returns false. The lease is
        /// checked again after the callbacks, and release is skipped if the generation no longer
        /// matches. True is still returned in that case.
        /// </summary>
        internal bool TryRemovePivot(
            Action beforeRemoval, Action<GameObject> release)
        {
            if (!CanRemovePivot)
                return false;

            _isRemoving = true;
            beforeRemoval?.Invoke();
            _removalRegistration?.NotifyDestruction();
            if (pivot &&
                (!_poolLease ||
                 _poolLease.IsValid(_poolLeaseGeneration)))
                release(pivot);
            return true;
        }

        public void SetReturnToPool(Action<GameObject> returnToPool)
        {
            _returnToPool = returnToPool;
        }

        public void DestroyPivot()
        {
            // Uses the pool-return callback when one was set; otherwise the pivot is destroyed.
            TryRemovePivot(null, _returnToPool ?? DestroyRemovedPivot);
        }

        static void DestroyRemovedPivot(GameObject instance)
        {
            UnityEngine.Object.Destroy(instance);
        }
    }

    /// <summary>
    /// Drives a 0-to-1 reveal progress and tints every color target by lerping from the
    /// undiscovered gray to white.
    /// </summary>
    internal sealed class MapObjectDiscoveryEffect
    {
        private const float UndiscoveredBlackBlend = 0.75f;
        private const float RevealDuration = 0.5f;
        /// <summary>
        /// Lerping white toward black by 0.75 gives RGB 0.25 with alpha 1.
        /// </summary>
        private static readonly Color UNDISCOVERED_COLOR =
            Color.Lerp(Color.white, Color.black, UndiscoveredBlackBlend);

        private readonly GameObject _owner;
        private readonly IMapObjectDiscoveryColorTarget[] _colorTargets;
        private float _revealProgress;
        private DG.Tweening.Tween _revealTween;

        public MapObjectDiscoveryEffect(
            GameObject owner,
            bool isFound,
            IMapObjectDiscoveryColorTarget[] colorTargets)
        {
            _owner = owner;
            _colorTargets = colorTargets ??
                            Array.Empty<IMapObjectDiscoveryColorTarget>();
            // Colors are applied immediately, so undiscovered targets start dark before any
            // reveal.
            ApplyRevealProgress(isFound ? 1f : 0f);
        }

        public void Reveal()
        {
            if (!_owner)
                return;

            // Tweens linearly from the current progress to 1 over 0.5 seconds. The link kills the
            // tween when the owner is disabled.
            _revealTween = DG.Tweening.DOTween
                .To(() => _revealProgress,
                    ApplyRevealProgress, 1f, RevealDuration)
                .SetEase(DG.Tweening.Ease.Linear)
                .SetLink(_owner, DG.Tweening.LinkBehaviour.KillOnDisable);
        }

        public void Stop()
        {
            var tween = _revealTween;
            _revealTween = null;
            if (tween != null && tween.IsActive())
                tween.Kill(false);
        }

        private void ApplyRevealProgress(float progress)
        {
            _revealProgress = progress;
            var discoveryColor = Color.Lerp(
                UNDISCOVERED_COLOR, Color.white, progress);
            // Non-Unity targets always pass the check, destroyed Unity targets are skipped, and
            // null entries pass the check but are skipped by the null-conditional call.
            foreach (var target in _colorTargets)
                if (target is not UnityEngine.Object unityTarget ||
                    unityTarget)
                    target?.SetDiscoveryColorRgb(discoveryColor);
        }
    }
}
