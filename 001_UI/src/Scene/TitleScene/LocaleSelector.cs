/*
 * Lets the player pick the game language from buttons built at runtime. Building waits for
 * localization to initialize, destroys earlier cells, and clones a hidden template once per
 * available locale, except the one identified as "tag". Each clone is named after its locale code,
 * and that name is how the selected locale's button is found, disabled and highlighted. Pressing a
 * button sets the .NET culture and the selected locale, saves the choice, resets localization
 * initialization and reloads the title scene. The page does nothing on open or close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using TMPro;
using UI;
using UI.Interaction;
using UI.Settings;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Debug = UnityEngine.Debug;

namespace Scene.TitleScene
{
    
    public class LocaleSelector : MonoBehaviour, ISettingsPage
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private CellComponents _cellLanguage;
        [SerializeField] private UIInputView _generationView;

        private readonly List<CellComponents> _spawnedCells = new();
        
        private void ChangeLocale(Locale target)
        {
            // A null locale is ignored, leaving culture, selection and saved data untouched.
            if (target == null)
            {
                return;
            }
            
            TrySetCulture(target);

            // セレクター経由の場合はGetSelectedLocale()がUnsupportedになるため、複数Locale利用時はSelectしないといけない
            LocalizationSettings.SelectedLocale = target;
            Utility.SaveData.ZalraliaSaveDataAccessor.SetLocale(target);
            // Runs last because it reloads the title scene; culture, selection and the saved
            // locale are all set before that.
            OnLocaleChanged();

        }

        private void OnLocaleChanged()
        {
            // Resetting before the load makes the reloaded title scene run localization
            // initialization again under the new locale.
            LocalizationInitializer.ResetInitialization();
            ZalraliaSceneManager.LoadTitle();
        }

        private void InitializeTemplate()
        {
            // Hides the template so it never shows next to its clones; InitializeAsync calls this
            // both before and after building.
            if (_cellLanguage != null && _cellLanguage.gameObject.activeSelf)
            {
                _cellLanguage.gameObject.SetActive(false);
            }
        }

        public async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            InitializeTemplate();

            await BuildLocaleButtonsAsync(ct);

            InitializeTemplate();
        }

        private void SetCanvas(bool isActive)
        {
            _canvasGroup.alpha = (isActive ? 1 : 0);
            _canvasGroup.blocksRaycasts = isActive;
        }

        private async UniTask BuildLocaleButtonsAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The available locales are read only after the initialization operation finishes.
            await LocalizationSettings.InitializationOperation.Task;

            // Removes cells from an earlier build so a rebuild does not duplicate buttons.
            ClearSpawnedCells();

            var locales = LocalizationSettings.AvailableLocales?.Locales;
            if (locales == null || locales.Count == 0)
            {
                // With no locales, no buttons are made and selection visuals are not refreshed.
                Debug.LogWarning("[LocaleSelector] No locales configured.");
                return;
            }

            // Clones are placed beside the template, under its parent.
            var container = _cellLanguage.transform.parent;

            foreach (var locale in locales)
            {
                // Skip the "tag" identifier
                if (locale.Identifier == "tag")
                {
                    continue;
                }

                var instance = UIInputFactory.Create<CellComponents>(
                    _generationView.GenerationOwner,
                    _cellLanguage,
                    container,
                    cell => SetupLocaleButton(cell, locale),
                    setActive: false);
                // The cell is created inactive so its name can be set before activation. For code
                // "ja" the name is "LocaleCell_ja", the exact form RefreshSelectionVisual compares
                // against.
                instance.gameObject.name = $"LocaleCell_{locale.Identifier.Code}";
                instance.gameObject.SetActive(true);
                _spawnedCells.Add(instance);
            }

            RefreshSelectionVisual();
        }

        private void SetupLocaleButton(CellComponents cell, Locale locale)
        {
            var displayName = GetDisplayName(locale);

            var buttonLanguageText = cell.GetText();
            if(buttonLanguageText != null)
            {
                buttonLanguageText.text = displayName;
            }

            cell.AssignAction(() => ChangeLocale(locale));
        }

        private void RefreshSelectionVisual()
        {
            var selected = LocalizationSettings.SelectedLocale;
            foreach (var cell in _spawnedCells)
            {
                if (cell == null)
                {
                    continue;
                }

                // 選択中かどうかはName比較で判定
                var isSelected = false;
                if (selected != null)
                {
                    // Use Code (e.g., "ja", "en", "zh-CN")
                    var enc = selected.Identifier.Code;
                    // Ordinal and exact, so a cell named "LocaleCell_en" does not match a selected
                    // locale with code "en-GB".
                    isSelected = cell.gameObject.name.Equals($"LocaleCell_{enc}", StringComparison.Ordinal);
                }

                var buttonLanguage = cell.GetButton();
                // ボタン無効化
                if (buttonLanguage != null)
                {
                    buttonLanguage.interactable = !isSelected;
                }

                if (buttonLanguage != null)
                {
                    cell.HandleSelectedEffect(isSelected);
                }
            }
        }

        private void ClearSpawnedCells()
        {
            foreach (var go in _spawnedCells)
            {
                if (go != null)
                {
                    Destroy(go.gameObject);
                }
            }

            _spawnedCells.Clear();
        }

        private static string GetDisplayName(Locale locale)
        {
            // Codes are lowercased before the switch, so "en-GB" becomes "en-gb" and shows as
            // "English". Unlisted codes fall through to the culture's native name.
            var sp = locale.Identifier.Code.ToLowerInvariant();
            switch (sp)
            {
                // 日本語の時に表示
                case "ja":
                case "ja-jp":
                    return "日本語";
                case "en":
                case "en-us":
                case "en-gb":
                    return "English";
                case "zh-CN":
                case "zh-cn":
                    return "中文（简体字）";
                case "zh-TW":
                case "zh-tw":
                    return "中文（繁體字）";
            }

            var culture = locale.Identifier.CultureInfo;
            if (culture != null)
            {
                // Native names containing 中国 or 台湾 are shown as "<UNKNOWN>" instead.
                if (culture.NativeName.Contains("中国") || culture.NativeName.Contains("台湾"))
                {
                    return "<UNKNOWN>";
                }
            }

            // Without a CultureInfo, the locale's own name is used.
            return culture?.NativeName ?? locale.LocaleName;
        }
        
        private static void TrySetCulture(Locale locale)
        {
            try
            {
                // CultureInfo throws for codes it does not recognize; the catch leaves the current
                // cultures unchanged and only writes the message to the console.
                var ci = new CultureInfo(locale.Identifier.Code);
                CultureInfo.CurrentCulture = ci;
                CultureInfo.CurrentUICulture = ci;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LocaleSelector] Could not set CultureInfo: {ex.Message}");
            }
        }

        public void OnPageOpen(){}

        public void OnPageClose(){}
    }
}
