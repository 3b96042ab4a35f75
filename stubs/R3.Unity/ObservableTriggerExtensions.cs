// Replacement for R3's Unity add-ons (R3.Triggers): OnDestroyAsObservable on components and game objects.
using System;
using System.Threading;
using UnityEngine;

namespace R3.Triggers
{
    public static class ObservableTriggerExtensions
    {
        public static Observable<Unit> OnDestroyAsObservable(this Component component)
            => component ? FromToken(DestroyToken(component)) : Observable.Return(Unit.Default);

        static Observable<Unit> FromToken(CancellationToken token)
            => Observable.Create<Unit>(observer =>
            {
                if (token.IsCancellationRequested) { observer.OnNext(Unit.Default); observer.OnCompleted(); return Disposable.Empty; }
                return token.UnsafeRegister(static o => { var ob = (Observer<Unit>)o; ob.OnNext(Unit.Default); ob.OnCompleted(); }, observer);
            });

        internal static CancellationToken DestroyToken(Component component)
            => component is MonoBehaviour mb ? mb.destroyCancellationToken : DestroyToken(component.gameObject);

        internal static CancellationToken DestroyToken(GameObject gameObject)
        {
            var trigger = gameObject.GetComponent<ObservableDestroyTrigger>();
            if (!trigger) trigger = gameObject.AddComponent<ObservableDestroyTrigger>();
            return trigger.destroyCancellationToken;
        }
    }

    /// <summary>
    /// This class is empty here, and completion comes from its destroyCancellationToken; R3's
    /// ObservableDestroyTrigger raises its observable from its own OnDestroy.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class ObservableDestroyTrigger : MonoBehaviour
    {
    }
}
