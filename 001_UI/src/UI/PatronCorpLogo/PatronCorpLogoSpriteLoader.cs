/*
 * Resolves Patron corp logo sprites from Addressables addresses built from the Patron's numeric
 * value, falling back to the Gehenna logo when the requested one is missing or unusable. Each
 * successful load is wrapped in a lease that releases that address's handle on Dispose.
 * TryLoadAsync returns null for a missing asset, a failed load or a null sprite, and rethrows
 * cancellation. LoadAsync throws InvalidOperationException when the fallback cannot be loaded
 * either.
 */
using System;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace UI.PatronCorpLogo
{
    internal static class PatronCorpLogoSpriteLoader
    {
        private const string AddressPrefix = "corp_logo_";
        private const string LargeSuffix = "_large";
        private const Patron FallbackPatron = Patron.Gehenna;

        public static async UniTask<PatronCorpLogoSpriteLease> LoadAsync(
            Patron patron,
            bool usesLargeSprite,
            System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var requestedAddress = CreateAddress(patron, usesLargeSprite);

            // A missing logo falls back to the Gehenna logo.
            var logo = await TryLoadAsync(requestedAddress, ct);
            if (logo != null) return logo;

            var fallbackAddress = CreateFallbackAddress(usesLargeSprite);
            // When the request already targets the fallback address, a second attempt would load
            // the same asset again, so it fails immediately.
            if (requestedAddress == fallbackAddress)
            {
                throw new InvalidOperationException($"Required Patron corp logo is not available: {fallbackAddress}");
            }

            logo = await TryLoadAsync(fallbackAddress, ct);
            if (logo != null) return logo;

            throw new InvalidOperationException($"Required Patron corp logo is not available: {fallbackAddress}");
        }

        /// <summary>
        /// Example: a Patron whose value is 3 gives corp_logo_3, or corp_logo_3_large when
        /// usesLargeSprite is true.
        /// </summary>
        internal static string CreateAddress(Patron patron, bool usesLargeSprite)
        {
            return usesLargeSprite
                ? $"{AddressPrefix}{(int)patron}{LargeSuffix}"
                : $"{AddressPrefix}{(int)patron}";
        }

        internal static string CreateFallbackAddress(bool usesLargeSprite)
        {
            return CreateAddress(FallbackPatron, usesLargeSprite);
        }

        private static async UniTask<PatronCorpLogoSpriteLease> TryLoadAsync(
            string address,
            System.Threading.CancellationToken ct)
        {
            // Existence is checked first, so a missing address yields null and leads to the
            // fallback rather than a load exception.
            if (!await AddressablesLoader.HasAssetAsync<Sprite>(address, ct))
            {
                return null;
            }

            try
            {
                var sprite = await AddressablesLoader.LoadAssetAsync<Sprite>(address);
                // If cancellation won the race, release the just-completed handle
                // instead of publishing a lease, and propagate the cancellation.
                if (ct.IsCancellationRequested)
                {
                    AddressablesLoader.Release(address);
                    ct.ThrowIfCancellationRequested();
                }

                // The Unity bool conversion treats a null or destroyed sprite as unusable; its
                // handle is then released and null returned, which sends LoadAsync on to the
                // fallback.
                return sprite
                    ? new PatronCorpLogoSpriteLease(address, sprite)
                    : ReleaseUnusableHandle(address);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unchanged; only other load failures become a warning
                // and a null result.
                throw;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Failed to load Patron corp logo at {address}. {ex.Message}");
                return null;
            }
        }

        private static PatronCorpLogoSpriteLease ReleaseUnusableHandle(string address)
        {
            AddressablesLoader.Release(address);
            return null;
        }

    }

    /// <summary>
    /// Owns one Addressables handle for its address. Dispose releases it and clears the address, so
    /// later Dispose calls release nothing further.
    /// </summary>
    internal sealed class PatronCorpLogoSpriteLease : IDisposable
    {
        private string _address;

        public PatronCorpLogoSpriteLease(string address, Sprite sprite)
        {
            _address = address;
            Sprite = sprite;
        }

        public Sprite Sprite { get; }

        public void Dispose()
        {
            if (string.IsNullOrEmpty(_address)) return;

            AddressablesLoader.Release(_address);
            _address = null;
        }
    }
}
