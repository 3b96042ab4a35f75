/*
 * Registers cancel handlers for a UI root with the owning view of the scene's input coordinator.
 * It combines the caller's predicates with a router-wide dispatch check for that root.
 */
using System;
using UI.Interaction;
using UnityEngine;

namespace Input.PlayerAction
{
    public sealed class CancelInputRouter
    {
        private readonly Func<Transform, bool> _canDispatch;

        /// <summary>
        /// Without a predicate, every root may dispatch.
        /// </summary>
        public CancelInputRouter(Func<Transform, bool> canDispatch = null) =>
            _canDispatch = canDispatch ?? (_ => true);

        public IDisposable Register(Transform root, Func<bool> isActive, Action cancel,
            CancelTargetLayer layer = CancelTargetLayer.Window, Func<bool, bool> acceptsInput = null)
        {
            if (!root)
            {
                throw new ArgumentNullException(nameof(root));
            }
            if (isActive == null)
            {
                throw new ArgumentNullException(nameof(isActive));
            }
            if (cancel == null)
            {
                throw new ArgumentNullException(nameof(cancel));
            }
            var coordinator = UIInputCoordinator.Current;
            if (!coordinator)
            {
                throw new InvalidOperationException("Cancel registration requires the initialized scene coordinator.");
            }
            var inputView = coordinator.GetOwnerView(root);
            // acceptsInput is called once, at registration, with true. A false answer skips
            // registration and returns an empty disposable, so callers can still dispose it as
            // usual.
            if (acceptsInput != null && !acceptsInput(true))
            {
                return R3.Disposable.Empty;
            }
            // Only the MenuFallback layer sets the final flag; Window, World and any other layer
            // pass false.
            return inputView.RegisterCancel(cancel, isActive, _ => _canDispatch(root),
                layer == CancelTargetLayer.MenuFallback);
        }
    }
}
