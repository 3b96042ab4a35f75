/*
 * Owns the price-tag filter buttons and the set of selected tags. The constructor seeds the
 * selection from the default, then clones the template once per tag in a fixed display order and
 * initializes each clone with its selected state. Each click toggles that tag, redraws every
 * highlight and invokes the change callback, which the page uses to refilter. Dispose destroys the
 * clones and clears both collections; the instance cannot be used again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI.Interaction;
using UnityEngine;

#nullable enable

namespace UI.Encyclopedia
{
    /// <summary>
    /// 図鑑が定義した固定順の価格タグ専用ボタン群。状態変更は絞り込みだけを再計算し、
    /// ボタンは表示順序を変えない。
    /// </summary>
    public sealed class ItemEncyclopediaFilterController : IDisposable
    {
        /// <summary>
        /// Both button creation and FocusFirst follow this order, with "All" and "None" last.
        /// </summary>
        private static readonly string[] PRICE_TAG_DISPLAY_ORDER =
        {
            "Cash",
            "Construction",
            "Grocery",
            "Luxury",
            "Fertilizer",
            "Chemical",
            "Magic",
            "Fuel",
            "All",
            "None",
        };

        private readonly UIInputOwner _generationOwner;
        private readonly RectTransform _container;
        private readonly EncyclopediaPriceTagFilterButtonView _template;
        private readonly Action? _changed;
        private readonly Dictionary<string, EncyclopediaPriceTagFilterButtonView> _buttons =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Exposed live through SelectedTagIDs; the data source sees it as an ISet and filters
        /// against it without copying.
        /// </summary>
        private readonly HashSet<string> _selectedTagIDs = new(StringComparer.Ordinal);

        public ItemEncyclopediaFilterController(
            UIInputOwner generationOwner,
            RectTransform container,
            EncyclopediaPriceTagFilterButtonView template,
            Action? changed)
        {
            _generationOwner = generationOwner
                ?? throw new ArgumentNullException(nameof(generationOwner));
            _container = container
                ? container
                : throw new ArgumentNullException(nameof(container));
            _template = template
                ? template
                : throw new ArgumentNullException(nameof(template));
            _changed = changed;

            // The selection is seeded before any button exists, so each button starts with the
            // right highlight. A default tag missing from the display order stays selected but has
            // no button.
            foreach (string tagID in ItemEncyclopediaDataSource.CreateDefaultTagSelection())
            {
                _selectedTagIDs.Add(tagID);
            }

            // The template is hidden so that only the clones show.
            _template.gameObject.SetActive(false);
            foreach (string tagID in PRICE_TAG_DISPLAY_ORDER)
            {
                EncyclopediaPriceTagFilterButtonView button = UIInputFactory.Create(
                    _generationOwner,
                    _template,
                    _container,
                    false);
                button.gameObject.name = "PriceTagFilter_" + tagID;
                button.Initialize(
                    tagID,
                    _selectedTagIDs.Contains(tagID),
                    HandleTagSelected);
                // Each clone is shown only after Initialize has set its icon, highlight and click
                // handler.
                button.gameObject.SetActive(true);
                // Dictionary.Add throws on a duplicate key, so every tag in the display order must
                // be distinct.
                _buttons.Add(tagID, button);
            }
        }

        public IReadOnlyCollection<string> SelectedTagIDs => _selectedTagIDs;

        public static IReadOnlyList<string> PriceTagDisplayOrder => PRICE_TAG_DISPLAY_ORDER;

        public bool FocusFirst()
        {
            foreach (string tagID in PRICE_TAG_DISPLAY_ORDER)
            {
                if (!_buttons.TryGetValue(
                        tagID,
                        out EncyclopediaPriceTagFilterButtonView? button))
                {
                    continue;
                }
                // The property pattern skips views whose Button is null or unassigned.
                if (button is not { Button: { } uiButton })
                {
                    continue;
                }
                // For example, if the "Cash" button is inactive, focus moves on to "Construction";
                // false means no button qualified.
                if (uiButton.IsActive() && uiButton.IsInteractable())
                {
                    uiButton.Select();
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            foreach (EncyclopediaPriceTagFilterButtonView button in _buttons.Values)
            {
                button.Dispose();
                DestroyRuntime(button.gameObject);
            }
            _buttons.Clear();
            _selectedTagIDs.Clear();
        }

        private void HandleTagSelected(string tagID)
        {
            // A click toggles the tag: selected tags are removed and unselected ones are added.
            if (_selectedTagIDs.Contains(tagID))
            {
                _ = _selectedTagIDs.Remove(tagID);
            }
            else
            {
                _ = _selectedTagIDs.Add(tagID);
            }

            // Every highlight is redrawn from the set, not just the one that was clicked.
            foreach (KeyValuePair<string, EncyclopediaPriceTagFilterButtonView> button
                     in _buttons)
            {
                button.Value.SetSelected(_selectedTagIDs.Contains(button.Key));
            }
            _changed?.Invoke();
        }

        private static void DestroyRuntime(GameObject instance)
        {
            if (!instance)
            {
                return;
            }

            // In play mode, Destroy defers removal to the end of the frame; outside play mode
            // Unity does not allow Destroy, so DestroyImmediate is used.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(instance);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(instance);
            }
        }
    }
}
