/*
 * Hides and restores the office screen's canvas groups while an ADV sequence runs. SuspendContent
 * cancels input operations under each group, records each group's alpha, interactable and raycast
 * settings, and hides them. It returns a single lease whose disposal restores the recorded values.
 * A generation counter is bumped by Initialize, each suspension, each restore and OnDestroy. This
 * makes a lease a no-op once any later step has run, so an old lease cannot undo newer state.
 */
using System;
using R3;
using UI.Interaction;
using UnityEngine;

namespace Adventure
{
    public sealed class OfficeAdvPresentation : MonoBehaviour
    {
        [SerializeField] private CanvasGroup[] _officeContentGroups = Array.Empty<CanvasGroup>();
        [SerializeField] private UIInputCoordinator _inputCoordinator;

        private IDisposable _activeLease;
        /// <summary>
        /// A lease restores only if the generation it captured still matches this value.
        /// </summary>
        private long _generation;

        public void Initialize()
        {
            // Releasing a current lease first restores the recorded values. Every group is then
            // forced fully visible and interactive.
            _activeLease?.Dispose();
            _activeLease = null;
            _generation++;

            if (!_inputCoordinator)
            {
                throw new InvalidOperationException("Office ADV input coordinator must be assigned.");
            }

            if (_officeContentGroups.Length == 0)
            {
                throw new InvalidOperationException("Office ADV content groups must be assigned.");
            }

            foreach (var group in _officeContentGroups)
            {
                if (!group)
                {
                    throw new InvalidOperationException("Office ADV content group is missing.");
                }

                group.alpha = 1f;
                group.interactable = true;
                group.blocksRaycasts = true;
            }
        }

        public IDisposable SuspendContent()
        {
            // Only one lease may exist at a time; a second suspension before disposal throws.
            if (_activeLease != null)
            {
                throw new InvalidOperationException("Office ADV presentation is already owned.");
            }

            var alpha = new float[_officeContentGroups.Length];
            var interactable = new bool[_officeContentGroups.Length];
            var raycasts = new bool[_officeContentGroups.Length];
            var generation = ++_generation;

            foreach (var group in _officeContentGroups)
            {
                // Pending input operations under the groups are invalidated before the groups
                // become non-interactive.
                _inputCoordinator.InvalidateOperationsUnder(group.transform);
            }

            for (var i = 0; i < _officeContentGroups.Length; i++)
            {
                var group = _officeContentGroups[i];
                alpha[i] = group.alpha;
                interactable[i] = group.interactable;
                raycasts[i] = group.blocksRaycasts;

                group.alpha = 0f;
                group.interactable = false;
                group.blocksRaycasts = false;
            }

            _activeLease = Disposable.Create(() =>
            {
                // Skips when the component is destroyed, or when a later Initialize, suspension or
                // restore has changed the generation.
                if (!this || generation != _generation)
                {
                    return;
                }

                _generation++;
                for (var i = 0; i < _officeContentGroups.Length; i++)
                {
                    var group = _officeContentGroups[i];
                    // Destroyed groups are skipped; the saved arrays still line up by index with
                    // _officeContentGroups.
                    if (!group)
                    {
                        continue;
                    }

                    group.alpha = alpha[i];
                    group.interactable = interactable[i];
                    group.blocksRaycasts = raycasts[i];
                }

                _activeLease = null;
            });

            return _activeLease;
        }

        private void OnDisable()
        {
            // Disabling the component restores the office content.
            _activeLease?.Dispose();
        }

        private void OnDestroy()
        {
            _activeLease?.Dispose();
            // Bumping after the dispose makes any lease still held elsewhere a no-op.
            _generation++;
        }
    }
}
