/*
 * Drives one perk cell in a selectable list. Binding a perk fills the sprite, name and description
 * text, and stores the biome that the description reports, for discovery recording. RefreshState
 * then derives the lock, enabled and switch-action visuals from the perk and from saved perk and
 * currency data. Widgets missing from serialized fields are found by child name on each bind and
 * refresh, unless the cell is set to use serialized references only. For an unlock notice,
 * SetPerkForUnlockNotice shows the locked sprite with the unlocked variant on a transparent
 * overlay, and RevealUnlockedSpriteAsync must follow on the same bound perk to fade that overlay
 * in and swap it into the main image.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Input.PlayerAction;
using DG.Tweening;
using Items;
using Map.Biome;
using R3;
using TMPro;
using UI.SelectableWindow;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;
using Unlocks;
using Unlocks.Perks;
using Utility;
using Utility.Localization;
using Utility.SaveData;
using Utility.StringFormatter;
using ValueCountSettings = Items.ValueCountSettings;

namespace UI.Perks
{
    public sealed class PerkCellComponents : CellComponents
    {
        /// <summary>
        /// Seconds the unlocked-variant overlay takes to fade to the main image's alpha in
        /// RevealUnlockedSpriteAsync.
        /// </summary>
        private const float UNLOCKED_VARIANT_FADE_DURATION = 0.5f;

        /// <summary>
        /// When true, ResolveReferences keeps the serialized fields as they are and searches no
        /// children; when false, any null field is filled from a child with a matching name.
        /// </summary>
        [SerializeField]
        private bool _useSerializedReferencesOnly;
        [SerializeField]
        private TextMeshProUGUI _nameTMP;
        [SerializeField]
        private TextMeshProUGUI _descriptionTMP;
        [SerializeField]
        private TextMeshProUGUI _switchEnableTMP;
        [SerializeField]
        private GameObject _cannotUnlock;
        [SerializeField]
        private Image _disabledImage;
        [SerializeField]
        private Image _buttonImage;
        [SerializeField]
        private GameObject _unlockCondition;
        [SerializeField]
        private TextMeshProUGUI _tmpBodyUnlockCondition;
        [SerializeField]
        private CellFractionItemViewComponent _unlockCurrencyConditionCell;
        /// <summary>
        /// Overlay drawn over the main image for the unlock reveal; it is kept hidden, transparent
        /// and without a sprite whenever no reveal is pending.
        /// </summary>
        [SerializeField]
        private Image _unlockedVariantImage;

        private PerkProperty _perk;
        /// <summary>
        /// Kept across SetActionText calls so ActionTagTextBinding can reuse or replace the binding
        /// for the switch label.
        /// </summary>
        private ActionTagTextBinding _actionTextBinding;

        public PerkProperty Perk => _perk;
        /// <summary>
        /// Biome reported by the perk's description on the last bind, passed along when the perk is
        /// recorded as discovered; every bind resets it to null first.
        /// </summary>
        internal BiomeType? DiscoveryCandidateBiome { get; private set; }
        public bool CanNavigate => _perk != null;
        /// <summary>
        /// Only an unlocked perk that allows disabling can be toggled; this flag also drives the
        /// switch label and the button alpha.
        /// </summary>
        public bool CanChangeEnabled => _perk != null && _perk.IsUnlocked && _perk.CanDisable;

        public void SetPerk(PerkProperty perk)
        {
            // Uses the unlocked sprite variant only when the perk is already unlocked; a null perk
            // hides the cell.
            SetPerk(perk, perk?.IsUnlocked == true);
        }

        public void BindPerkWhileHidden(PerkProperty perk)
        {
            // Fills the cell but leaves its GameObject inactive, so a caller can populate it
            // before showing it.
            SetPerk(perk, perk?.IsUnlocked == true, publish: false);
        }

        public void SetPerkForUnlockNotice(PerkProperty perk)
        {
            // Binds with the locked sprite first so the notice can animate into the unlocked one.
            SetPerk(perk, useUnlockedSprite: false);
            if (perk == null || !perk.HasUnlockedSpriteVariant)
            {
                return;
            }

            Sprite unlockedSprite = perk.GetSprite(useUnlockedVariant: true);
            Image image = GetImage();
            // Without an overlay image, a main image or an unlocked sprite there is nothing to
            // fade, so the unlocked sprite is applied at once.
            if (!_unlockedVariantImage || !image || !unlockedSprite)
            {
                SetImageSprite(unlockedSprite);
                return;
            }

            // The overlay starts from the main image's color with alpha 0, so the later fade only
            // changes opacity.
            Color transparent = image.color;
            transparent.a = 0f;
            _unlockedVariantImage.sprite = unlockedSprite;
            _unlockedVariantImage.color = transparent;
            _unlockedVariantImage.gameObject.SetActive(true);
        }

        public async UniTask RevealUnlockedSpriteAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Captures the bound perk so the finally block can tell whether the cell was rebound
            // during the fade.
            PerkProperty perk = _perk;
            // An inactive overlay means no reveal was armed by SetPerkForUnlockNotice, or it has
            // already finished, so there is nothing to do.
            if (perk == null || !_unlockedVariantImage || !_unlockedVariantImage.gameObject.activeSelf)
            {
                return;
            }

            // The fade target is the main image's current alpha, so the overlay ends up matching
            // it; for example, an opaque image gives a target of 1.
            float targetAlpha = GetImageColor().a;
            try
            {
                await ZalraliaTweenRunner.RunAsync(
                    _unlockedVariantImage,
                    ct,
                    () => _unlockedVariantImage
                        .DOFade(targetAlpha, UNLOCKED_VARIANT_FADE_DURATION)
                        .SetEase(Ease.InQuad)
                        .SetUpdate(true));
                ct.ThrowIfCancellationRequested();
            }
            finally
            {
                // Runs even on cancellation. If the component still exists and holds the same
                // perk, the main image gets the unlocked sprite and the overlay is cleared, so an
                // interrupted reveal still ends in the unlocked state. A cell rebound to another
                // perk is left alone.
                if (this && ReferenceEquals(_perk, perk))
                {
                    SetImageSprite(perk.GetSprite(useUnlockedVariant: true));
                    ResetUnlockedVariantImage();
                }
            }
        }

        /// <summary>
        /// Shared binding path: it stores the perk, clears the discovery biome and any pending
        /// overlay, and sets visibility, then fills the image, texts and state. With publish false
        /// or a null perk the GameObject is deactivated, and a null perk stops there.
        /// </summary>
        private void SetPerk(PerkProperty perk, bool useUnlockedSprite, bool publish = true)
        {
            _perk = perk;
            DiscoveryCandidateBiome = null;
            ResetUnlockedVariantImage();
            gameObject.SetActive(publish && perk != null);
            if (perk == null)
            {
                return;
            }

            ResolveReferences();
            SetImageSprite(perk.GetSprite(useUnlockedSprite));
            // Getting the description also yields the candidate biome, which is stored for
            // discovery recording.
            string description = perk.GetDescription(out BiomeType? candidateBiome);
            DiscoveryCandidateBiome = candidateBiome;
            // The description goes both to the base cell text and, when present, to the dedicated
            // description label.
            SetText(description);
            if (_nameTMP)
            {
                _nameTMP.text = perk.GetName();
            }

            if (_descriptionTMP)
            {
                _descriptionTMP.text = description;
            }
            RefreshState();
        }

        /// <summary>
        /// Returns the overlay to its idle state: transparent, no sprite, inactive. Every bind
        /// calls this, so a stale reveal from a previous perk never shows.
        /// </summary>
        private void ResetUnlockedVariantImage()
        {
            if (!_unlockedVariantImage)
            {
                return;
            }

            Color transparent = _unlockedVariantImage.color;
            transparent.a = 0f;
            _unlockedVariantImage.color = transparent;
            _unlockedVariantImage.sprite = null;
            _unlockedVariantImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Recomputes the lock, enabled and switch visuals from the bound perk and saved data, and
        /// can be called again after saved perk state changes. It does nothing when no perk is
        /// bound.
        /// </summary>
        public void RefreshState()
        {
            if (_perk == null)
            {
                return;
            }

            ResolveReferences();
            bool isUnlocked = _perk.IsUnlocked;
            // A perk that cannot be disabled always counts as enabled; otherwise the saved
            // per-perk flag decides.
            bool isEnabled = !_perk.CanDisable || ZalraliaSaveDataAccessor.IsPerkEnabled(_perk.PerkID);
            bool canChangeEnabled = CanChangeEnabled;

            if (_unlockCondition)
            {
                _unlockCondition.SetActive(!isUnlocked);
            }
            if (_tmpBodyUnlockCondition)
            {
                _tmpBodyUnlockCondition.text = isUnlocked ? string.Empty : _perk.LockedText;
            }
            RefreshUnlockCurrencyConditionCell(isUnlocked);
            if (_cannotUnlock)
            {
                _cannotUnlock.SetActive(!isUnlocked);
            }
            if (_disabledImage)
            {
                // The disabled marker shows only for unlocked perks that are switched off; locked
                // perks use the lock visuals instead.
                _disabledImage.gameObject.SetActive(isUnlocked && !isEnabled);
            }
            Button button = GetButton();
            if (button)
            {
                button.interactable = CanNavigate;
            }
            if (_switchEnableTMP)
            {
                if (!canChangeEnabled)
                {
                    // When no toggle is possible, the label shows a dash instead of an action.
                    SetActionText("-");
                }
                else
                {
                    // An enabled perk shows the disable prompt. A disabled perk shows the
                    // currency-added message with the perk's currency sprite put in place of
                    // <count_add>, then a line break and the enable prompt.
                    string message = isEnabled
                        ? LocalizedTextGetter.GetMessageData("PerkSetDisable")
                        : LocalizedTextGetter.GetMessageData("BaseCurrencyAdded")
                              .Replace("<count_add>", CurrencyParams.GetSpriteString(_perk.CurrencyID) + "2")
                          + "\n"
                          + LocalizedTextGetter.GetMessageData("PerkSetEnable");
                    SetActionText(message);
                }
            }
            if (_buttonImage)
            {
                Color color = _buttonImage.color;
                // Full opacity when the perk can be toggled, dimmed otherwise.
                color.a = canChangeEnabled ? 1f : 0.39215687f;
                _buttonImage.color = color;
            }
        }

        /// <summary>
        /// Sends the label text through ActionTagTextBinding, whose callback writes the resolved
        /// text to the switch label only if that label still exists.
        /// </summary>
        private void SetActionText(string source)
        {
            ActionTagTextBinding.SetText(
                ref _actionTextBinding,
                this,
                source,
                text =>
                {
                    if (_switchEnableTMP)
                    {
                        _switchEnableTMP.text = text;
                    }
                });
        }

        /// <summary>
        /// Fills each still-null widget field by name from children, inactive ones included, and
        /// the first match wins. A text assigned to one field is skipped for the remaining text
        /// fields in that pass. The button image falls back to the base cell's button.
        /// </summary>
        private void ResolveReferences()
        {
            if (_useSerializedReferencesOnly)
            {
                return;
            }

            TextMeshProUGUI[] texts = GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TextMeshProUGUI text = texts[i];
                if (!_switchEnableTMP && (text.name == "PactConfirmButtonTMP" || text.name == "ConfirmButtonTMP"))
                {
                    _switchEnableTMP = text;
                    continue;
                }
                if (!_nameTMP && (text.name == "PactNameTMP" || text.name == "NameTMP"))
                {
                    _nameTMP = text;
                    continue;
                }
                if (!_descriptionTMP && (text.name == "PactDescTMP" || text.name == "DescTMP"))
                {
                    _descriptionTMP = text;
                    continue;
                }
                if (!_tmpBodyUnlockCondition && text.name == "TMPBodyUnlockCondition")
                {
                    _tmpBodyUnlockCondition = text;
                }
            }

            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform child = transforms[i];
                // The else-if chain lets one transform fill at most one field.
                if (!_cannotUnlock && child.name == "CannotUnlock")
                {
                    _cannotUnlock = child.gameObject;
                }
                else if (!_disabledImage && child.name == "Disabled")
                {
                    _disabledImage = child.GetComponent<Image>();
                }
                else if (!_unlockCondition && child.name == "UnlockCondition")
                {
                    _unlockCondition = child.gameObject;
                }
            }

            if (!_buttonImage)
            {
                _buttonImage = GetButton() ? GetButton().image : null;
            }
        }

        /// <summary>
        /// Shows the currency requirement cell only for a locked perk that reports a currency
        /// requirement whose patron maps to a tag ID; in every other case the cell is hidden.
        /// </summary>
        private void RefreshUnlockCurrencyConditionCell(bool isUnlocked)
        {
            if (!_unlockCurrencyConditionCell)
            {
                return;
            }

            if (isUnlocked || !_perk.TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement))
            {
                _unlockCurrencyConditionCell.gameObject.SetActive(false);
                return;
            }

            if (!CurrencyRecord.TryGetTagID(requirement.Patron, out string tagID))
            {
                _unlockCurrencyConditionCell.gameObject.SetActive(false);
                return;
            }

            _unlockCurrencyConditionCell.gameObject.SetActive(true);
            // Shows the player's saved balance against the required amount, for example a balance
            // of 3 against a requirement of 5.
            int balance = ZalraliaSaveDataAccessor.GetCurrencyBalance(requirement.Patron);
            var tagCount = new ValueCountSettings.TagCount(tagID, requirement.RequiredAmount);
            _unlockCurrencyConditionCell.SetValueCount(tagCount, balance, GetButton());
        }
    }
}
