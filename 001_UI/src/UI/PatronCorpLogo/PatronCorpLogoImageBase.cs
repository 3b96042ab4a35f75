/*
 * Shows a Patron corporation logo on a serialized Image and holds a lease on the loaded sprite, so
 * its Addressables handle is released when the logo is replaced or the component is destroyed.
 * SetPatron starts a fire-and-forget load tied to the destroy token, while SetPatronAsync does the
 * work and lets callers await it. A request version counter lets only the newest request publish
 * its sprite; older completions dispose their lease instead. OnDestroy bumps that version and
 * releases the current lease.
 */
using System;
using BaseSystem;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace UI.PatronCorpLogo
{
    /// <summary>
    /// Displays a Patron corporation logo through the existing Addressables loader.
    /// </summary>
    public abstract class PatronCorpLogoImageBase : MonoBehaviour
    {
        [SerializeField]
        private Image _image;

        /// <summary>
        /// Lease for the sprite currently on the Image; it is owned here and disposed when a newer
        /// lease replaces it or on destroy.
        /// </summary>
        private PatronCorpLogoSpriteLease _currentLease;
        /// <summary>
        /// Incremented by each request and by OnDestroy; a finished load only publishes if its
        /// captured value still matches.
        /// </summary>
        private int _requestVersion;

        protected abstract bool UsesLargeSprite { get; }

        public void SetPatron(Patron patron)
        {
            if (!_image)
            {
                Debug.LogError($"{nameof(PatronCorpLogoImageBase)} requires an Image reference.", this);
                return;
            }

            // The task is not awaited, so SetPatronSafelyAsync turns failures into log entries
            // instead of unobserved exceptions.
            SetPatronSafelyAsync(patron, this.GetCancellationTokenOnDestroy()).Forget();
        }

        public async UniTask SetPatronAsync(Patron patron, System.Threading.CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            if (!_image)
            {
                throw new InvalidOperationException($"{nameof(PatronCorpLogoImageBase)} requires an Image reference.");
            }

            var requestVersion = ++_requestVersion;
            var lease = await PatronCorpLogoSpriteLoader.LoadAsync(patron, UsesLargeSprite, ct);

            // Destruction and replay invalidate the request after its lease is already owned.
            // Releasing the discarded lease is what makes this load safe without touching the UI.
            if (!this || requestVersion != _requestVersion)
            {
                lease.Dispose();
                return;
            }

            // Checked after the version test, so a cancelled but still current request also
            // releases its lease before throwing.
            if (ct.IsCancellationRequested)
            {
                lease.Dispose();
                ct.ThrowIfCancellationRequested();
            }

            if (!_image)
            {
                lease.Dispose();
                throw new InvalidOperationException($"{nameof(PatronCorpLogoImageBase)} lost its Image reference.");
            }

            // The old lease is disposed only after the Image points at the new sprite, so the
            // Image never holds a sprite whose handle was already released.
            var previousLease = _currentLease;
            _currentLease = lease;
            _image.sprite = lease.Sprite;
            // A null sprite disables the Image rather than drawing an empty graphic.
            _image.enabled = lease.Sprite != null;
            previousLease?.Dispose();
        }

        private async UniTask SetPatronSafelyAsync(Patron patron, System.Threading.CancellationToken ct)
        {
            try
            {
                await SetPatronAsync(patron, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Logging is skipped once the component is destroyed, because it would no longer
                // be a valid log context.
                if (this)
                {
                    Debug.LogError($"Failed to set Patron corp logo for {patron}: {ex}", this);
                }
            }
        }

        protected virtual void OnDestroy()
        {
            _requestVersion++;
            _currentLease?.Dispose();
            _currentLease = null;
        }
    }
}
