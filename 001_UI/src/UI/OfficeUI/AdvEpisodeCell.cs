/*
 * Renders one ADV episode state as a list row and reports whether that row can be chosen.
 * SetEpisode is the single path that fills the row, and SetLockedReward and clearing both go
 * through it. Any child reference left empty in the inspector is looked up by name among the
 * children the first time it is needed. The default image and text colors are captured at the same
 * time, so the hidden-episode red tint can later be undone. AssignPlayAction and the selection
 * effect use the same lazily resolved references, so they can be called before SetEpisode.
 */
using System;
using System.Linq;
using Adventure;
using Utility.Localization;
using TMPro;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;

namespace UI.OfficeUI
{
    /// <summary>
    /// Feature-owned presentation for Office ADV episode listing rows.
    /// </summary>
    public sealed class AdvEpisodeCell : CellComponents
    {
        [SerializeField] private GameObject _lockedUI;
        [SerializeField] private TextMeshProUGUI _tmpUnlockConditionBody;
        [SerializeField] private TextMeshProUGUI _tmpEpisodeName;
        [SerializeField] private TextMeshProUGUI _tmpFirstDialogue;
        [SerializeField] private Button _buttonSquare;
        [SerializeField] private GameObject _advSelectedEffect;
        [SerializeField] private GameObject _unreadIcon;
        /// <summary>
        /// Parallel to _defaultImageColors by index; an empty array means the children have not
        /// been captured yet.
        /// </summary>
        private Image[] _images = Array.Empty<Image>();
        private Color[] _defaultImageColors = Array.Empty<Color>();
        private TextMeshProUGUI[] _texts = Array.Empty<TextMeshProUGUI>();
        private Color[] _defaultTextColors = Array.Empty<Color>();
        /// <summary>
        /// The last state passed to SetEpisode; clearing stores the default value, which has a null
        /// Definition.
        /// </summary>
        private Adventure.EpisodeManagement.AdvEpisodeRuntimeState _state;

        public Graphic InputGraphic => _buttonSquare.targetGraphic;
        public Adventure.EpisodeManagement.AdvEpisodeRuntimeState State => _state;
        /// <summary>
        /// A default or cleared state gives false because its Definition is null.
        /// </summary>
        public bool CanSelect => _state.Definition != null && _state.IsUnlocked;

        public void SetEpisode(
            Adventure.EpisodeManagement.AdvEpisodeRuntimeState state,
            AdvEpisodePreview preview)
        {
            _state = state;
            // A state without a definition hides the row and returns before any label is touched,
            // so the hidden row keeps its old text.
            gameObject.SetActive(state.Definition != null);
            if (state.Definition == null) return;
            ResolveReferences();

            bool unlocked = state.IsUnlocked;
            if (_lockedUI) _lockedUI.SetActive(!unlocked);
            if (_unreadIcon) _unreadIcon.SetActive(unlocked && !state.IsRead);
            if (_tmpUnlockConditionBody)
            {
                _tmpUnlockConditionBody.text = unlocked ? string.Empty : state.ConditionText;
            }
            if (_tmpEpisodeName)
            {
                // The title stays empty for a locked episode unless RevealLockedTitle is set.
                _tmpEpisodeName.text = unlocked || state.RevealLockedTitle
                    ? LocalizedTextGetter.GetAdvTitleData(state.Definition.TitleKey)
                    : string.Empty;
            }
            if (_tmpFirstDialogue)
            {
                _tmpFirstDialogue.text = unlocked ? FormatPreview(preview) : string.Empty;
            }
            if (_buttonSquare) _buttonSquare.interactable = unlocked;
            // Red is applied only when the definition asks for it and the episode is unlocked;
            // otherwise the captured default colors are restored.
            SetHiddenEpisodeColor(state.Definition.useHiddenEpisodeColor && unlocked);
            // Highlight is always cleared here; the owning list re-applies it for the current
            // selection.
            HandleSelectedEffect(false);
        }

        public void SetLockedReward(Adventure.EpisodeManagement.AdvEpisodeRuntimeState state)
        {
            // A missing definition is rendered as a default state, which hides the row.
            if (state.Definition == null) { SetEpisode(default, default); return; }
            // Keeps the definition, read flag and condition text but fixes the other three flags,
            // then renders without a preview.
            var locked = new Adventure.EpisodeManagement.AdvEpisodeRuntimeState(
                state.Definition, false, state.IsRead, state.ConditionText, true, true);
            SetEpisode(locked, default);
        }

        public void AssignPlayAction(Action<AdvEpisodeCell> action)
        {
            ResolveReferences();
            if (!_buttonSquare) return;
            // Clearing first keeps repeated calls from stacking handlers, so one click runs
            // exactly one action.
            _buttonSquare.onClick.RemoveAllListeners();
            _buttonSquare.onClick.AddListener(() => action?.Invoke(this));
        }

        public override void HandleSelectedEffect(bool isActive)
        {
            ResolveReferences();
            if (_advSelectedEffect) _advSelectedEffect.SetActive(isActive);
            else base.HandleSelectedEffect(isActive);
        }

        private static string FormatPreview(AdvEpisodePreview preview)
        {
            // Empty dialogue yields an empty line even when a speaker is known; speaker "A" with
            // dialogue "Hi" gives "A : Hi".
            if (string.IsNullOrEmpty(preview.Dialogue)) return string.Empty;
            return string.IsNullOrEmpty(preview.SpeakerName)
                ? preview.Dialogue
                : preview.SpeakerName + " : " + preview.Dialogue;
        }

        private void SetHiddenEpisodeColor(bool enabled)
        {
            // Indexes match because each color array is built from its component array in the same
            // resolve pass.
            for (int i = 0; i < _images.Length; i++)
                if (_images[i]) _images[i].color = enabled ? Utility.ZALRALIAApp.ZALRALIAColors.RED_COLOR : _defaultImageColors[i];
            for (int i = 0; i < _texts.Length; i++)
                if (_texts[i]) _texts[i].color = enabled ? Utility.ZALRALIAApp.ZALRALIAColors.RED_COLOR : _defaultTextColors[i];
        }

        private void ResolveReferences()
        {
            // Children are searched only when at least one label is missing, and labels that are
            // already set are kept.
            if (!_tmpEpisodeName || !_tmpFirstDialogue || !_tmpUnlockConditionBody)
            {
                // Passing true includes inactive children, so labels under a hidden locked overlay
                // are still found.
                var candidates = GetComponentsInChildren<TextMeshProUGUI>(true);
                _tmpEpisodeName = _tmpEpisodeName ? _tmpEpisodeName : candidates.FirstOrDefault(tmp => tmp.name == "TMPEpisodeName");
                _tmpFirstDialogue = _tmpFirstDialogue ? _tmpFirstDialogue : candidates.FirstOrDefault(tmp => tmp.name == "TMPFirstDialogue");
                _tmpUnlockConditionBody = _tmpUnlockConditionBody ? _tmpUnlockConditionBody : candidates.FirstOrDefault(tmp => tmp.name == "TMPUnlockConditionBody");
            }

            if (!_lockedUI || !_advSelectedEffect || !_unreadIcon)
            {
                var transforms = GetComponentsInChildren<Transform>(true);
                _lockedUI = _lockedUI ? _lockedUI : transforms.FirstOrDefault(t => t.name == "LockedUI")?.gameObject;
                _advSelectedEffect = _advSelectedEffect ? _advSelectedEffect : transforms.FirstOrDefault(t => t.name is "Selected" or "SelectedEffect")?.gameObject;
                _unreadIcon = _unreadIcon ? _unreadIcon : transforms.FirstOrDefault(t => t.name == "UnreadIcon")?.gameObject;
            }
            if (!_buttonSquare)
                _buttonSquare = GetComponentsInChildren<Button>(true).FirstOrDefault(button => button.name == "ButtonSquare")
                    ?? GetComponentInChildren<Button>(true);
            // Colors are captured once, before any tint, so later tints never become the stored
            // defaults.
            if (_images.Length == 0)
            {
                _images = GetComponentsInChildren<Image>(true);
                _defaultImageColors = _images.Select(image => image ? image.color : Color.white).ToArray();
            }
            if (_texts.Length == 0)
            {
                _texts = GetComponentsInChildren<TextMeshProUGUI>(true);
                _defaultTextColors = _texts.Select(text => text ? text.color : Color.white).ToArray();
            }
        }
    }
}
