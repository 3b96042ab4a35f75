// Replacement for R3's Unity add-ons (R3.Unity): AddTo(Component/GameObject) disposing on destroy, and uGUI event observables.
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace R3
{
    public static class R3UnityStubExtensions
    {
        public static T AddTo<T>(this T disposable, Component component) where T : IDisposable
        {
            if (!component) { disposable.Dispose(); return disposable; }
            return AddTo(disposable, R3.Triggers.ObservableTriggerExtensions.DestroyToken(component));
        }

        public static T AddTo<T>(this T disposable, GameObject gameObject) where T : IDisposable
        {
            if (!gameObject) { disposable.Dispose(); return disposable; }
            return AddTo(disposable, R3.Triggers.ObservableTriggerExtensions.DestroyToken(gameObject));
        }

        public static T AddTo<T>(this T disposable, CancellationToken token) where T : IDisposable
        {
            if (token.IsCancellationRequested) { disposable.Dispose(); return disposable; }
            token.UnsafeRegister(static d => ((IDisposable)d).Dispose(), disposable);
            return disposable;
        }

        public static Observable<Unit> OnClickAsObservable(this Button button)
            => FromUnityEvent(button.onClick, button.destroyCancellationToken);

        public static Observable<Vector2> OnValueChangedAsObservable(this ScrollRect scrollRect)
            => FromUnityEvent(scrollRect.onValueChanged, scrollRect.destroyCancellationToken);

        static Observable<Unit> FromUnityEvent(UnityEvent unityEvent, CancellationToken destroyToken)
            => Observable.Create<Unit>(observer =>
            {
                if (destroyToken.IsCancellationRequested) { observer.OnCompleted(); return Disposable.Empty; }
                UnityAction handler = () => observer.OnNext(Unit.Default);
                unityEvent.AddListener(handler);
                var registration = destroyToken.UnsafeRegister(static o => ((Observer<Unit>)o).OnCompleted(), observer);
                return Disposable.Create(() => { unityEvent.RemoveListener(handler); registration.Dispose(); });
            });

        static Observable<T> FromUnityEvent<T>(UnityEvent<T> unityEvent, CancellationToken destroyToken)
            => Observable.Create<T>(observer =>
            {
                if (destroyToken.IsCancellationRequested) { observer.OnCompleted(); return Disposable.Empty; }
                UnityAction<T> handler = value => observer.OnNext(value);
                unityEvent.AddListener(handler);
                var registration = destroyToken.UnsafeRegister(static o => ((Observer<T>)o).OnCompleted(), observer);
                return Disposable.Create(() => { unityEvent.RemoveListener(handler); registration.Dispose(); });
            });
    }
}

namespace R3.Unity
{
    // The game imports this namespace without using anything from it; this keeps the namespace present.
    internal static class NamespaceMarker { }
}
