/*
 * Gives each placement on a pivot a one-shot Registration. Its OnRemoved stream fires once, when
 * the placement is removed or when this component is destroyed. A new placement can begin only
 * after the previous registration has been notified.
 */
using System;
using R3;
using UnityEngine;

namespace Map.MapObjects
{
    public class RemovedNotifier : MonoBehaviour
    {
        public sealed class Registration
        {
            private readonly Subject<Unit> _onRemoved = new();

            public Observable<Unit> OnRemoved => _onRemoved;
            public bool IsNotified { get; private set; }

            public void NotifyDestruction()
            {
                if (IsNotified)
                {
                    return;
                }

                IsNotified = true;
                // Even if a subscriber throws from OnNext, the subject is still completed and
                // disposed. IsNotified is already set, so a later call returns early instead of
                // emitting again.
                try
                {
                    _onRemoved.OnNext(Unit.Default);
                }
                finally
                {
                    _onRemoved.OnCompleted();
                    _onRemoved.Dispose();
                }
            }
        }

        private Registration _current;

        public Registration BeginPlacement()
        {
            if (_current != null && !_current.IsNotified)
            {
                throw new InvalidOperationException(
                    "Remove the previous placement before reusing its pivot.");
            }
            return _current = new Registration();
        }

        public void NotifyDestruction()
        {
            _current?.NotifyDestruction();
        }

        private void OnDestroy()
        {
            NotifyDestruction();
        }
    }
}
