/*
 * Picks the startup locale code by priority: a command-line locale, then the Steam game language
 * when Steam reports one, otherwise the system locale, and finally English. Matching is
 * case-insensitive against the configured locales and returns the configured spelling, and the
 * "tag" locale is never chosen. ResolveInitialLocaleCode gathers the inputs from Unity
 * Localization settings and the Steam guard; ResolveLocaleCode holds the decision and takes only
 * plain strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using BaseSystem;

namespace Utility.Localization
{
    internal static class StartupLocaleResolver
    {
        internal const string EnglishLocaleCode = "en";
        private const string TextTagLocaleCode = "tag";

        internal static string ResolveInitialLocaleCode()
        {
            var availableLocales = LocalizationSettings.AvailableLocales;
            // Fails at once when Localization settings have no locale provider, since nothing
            // below could resolve a locale.
            if (availableLocales == null)
                throw new InvalidOperationException("Available locales have not been configured.");

            var availableCodes = new List<string>();
            if (availableLocales.Locales != null)
            {
                foreach (var locale in availableLocales.Locales)
                {
                    if (locale != null)
                        availableCodes.Add(locale.Identifier.Code);
                }
            }

            var commandLineLocale =
                new UnityEngine.Localization.Settings.CommandLineLocaleSelector()
                    .GetStartupLocale(availableLocales);
            var hasSteamLanguage = SteamLaunchGuard.TryGetCurrentGameLanguage(out var steamLanguage);
            // When Steam reports a language the system selector is not even created, so the system
            // locale is not consulted in that case.
            var systemLocale = hasSteamLanguage
                ? null
                : new UnityEngine.Localization.Settings.SystemLocaleSelector()
                    .GetStartupLocale(availableLocales);

            return ResolveLocaleCode(
                commandLineLocale?.Identifier.Code,
                hasSteamLanguage,
                steamLanguage,
                systemLocale?.Identifier.Code,
                availableCodes);
        }

        internal static string ResolveLocaleCode(
            string commandLineLocaleCode,
            bool hasSteamLanguage,
            string steamLanguage,
            string systemLocaleCode,
            IReadOnlyList<string> availableLocaleCodes)
        {
            if (availableLocaleCodes == null)
                throw new ArgumentNullException(nameof(availableLocaleCodes));

            var commandLineAvailable = FindAvailableProductLocale(commandLineLocaleCode, availableLocaleCodes);
            if (commandLineAvailable != null)
                return commandLineAvailable;

            // A reported Steam language ends the search here: if it maps to no available locale,
            // the result is English, not the system locale. Example: "german" maps to null and
            // resolves to "en".
            if (hasSteamLanguage)
            {
                var steamLocaleCode = MapSteamLanguageToLocaleCode(steamLanguage);
                var steamAvailable = FindAvailableProductLocale(steamLocaleCode, availableLocaleCodes);
                return steamAvailable ?? ResolveEnglishFallback(availableLocaleCodes);
            }

            var systemAvailable = FindAvailableProductLocale(systemLocaleCode, availableLocaleCodes);
            return systemAvailable ?? ResolveEnglishFallback(availableLocaleCodes);
        }

        /// <summary>
        /// Input is trimmed and lowercased first, so " SChinese" maps to "zh-CN"; unlisted or blank
        /// names return null.
        /// </summary>
        private static string MapSteamLanguageToLocaleCode(string steamLanguage)
        {
            if (string.IsNullOrWhiteSpace(steamLanguage))
                return null;

            switch (steamLanguage.Trim().ToLowerInvariant())
            {
                case "english":
                    return EnglishLocaleCode;
                case "japanese":
                    return "ja";
                case "schinese":
                    return "zh-CN";
                case "tchinese":
                    return "zh-TW";
                case "koreana":
                    return "ko";
                case "russian":
                    return "ru";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Throws when English is missing, so startup does not proceed without a resolved locale.
        /// </summary>
        private static string ResolveEnglishFallback(IReadOnlyList<string> availableLocaleCodes)
        {
            var fallback = FindAvailableProductLocale(EnglishLocaleCode, availableLocaleCodes);
            if (fallback != null)
                return fallback;

            throw new InvalidOperationException("The startup fallback locale 'en' is unavailable.");
        }

        /// <summary>
        /// Returns the available list's own spelling, so a request for "ZH-cn" against "zh-CN"
        /// yields "zh-CN"; blank requests, blank entries and the "tag" code on either side never
        /// match.
        /// </summary>
        private static string FindAvailableProductLocale(
            string localeCode,
            IReadOnlyList<string> availableLocaleCodes)
        {
            if (string.IsNullOrWhiteSpace(localeCode))
                return null;

            var normalizedLocaleCode = localeCode.Trim();
            if (string.Equals(normalizedLocaleCode, TextTagLocaleCode, StringComparison.OrdinalIgnoreCase))
                return null;

            foreach (var availableLocaleCode in availableLocaleCodes)
            {
                if (string.IsNullOrWhiteSpace(availableLocaleCode))
                    continue;
                if (string.Equals(availableLocaleCode, TextTagLocaleCode, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(
                        availableLocaleCode,
                        normalizedLocaleCode,
                        StringComparison.OrdinalIgnoreCase))
                    return availableLocaleCode;
            }

            return null;
        }
    }
}
