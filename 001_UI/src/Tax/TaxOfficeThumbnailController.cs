/*
 * Fills the tax office's thumbnail row with one view per tax slot and shows the difficulty from
 * which taxes apply. Initialize hides the whole object when the office button may not be shown.
 * Otherwise it finds its parts, makes the click open the office in normal game mode, builds the
 * cells and refreshes. Each slot change then triggers another refresh.
 */
using System; using System.Collections.Generic; using TMPro; using UI.Interaction; using R3; using UnityEngine; using UnityEngine.Events; using UnityEngine.UI; using Utility.Localization; using Cysharp.Threading.Tasks;
namespace Tax
{
    public sealed class TaxOfficeThumbnailController : MonoBehaviour
    {
        private readonly List<TaxThumbnailCellView> _thumbnailViews = new List<TaxThumbnailCellView>(); private TaxWindowController _window; private Transform _thumbnailLayout; private TextMeshProUGUI _difficultyThresholdTMP; private Button _button; private bool _initialized;
        public void Initialize(TaxWindowController window)
        {
            // A hidden object returns before anything is wired. The threshold label is looked up
            // under this object first and then anywhere in the scene.
            _window = window; gameObject.SetActive(TaxUnlockPolicy.CanShowOfficeButton()); if (!gameObject.activeSelf) return; TaxUIUtility.DisableLocalizeStringEvents(transform); _thumbnailLayout = TaxUIUtility.FindFirst("TaxThumbnails"); _difficultyThresholdTMP = TaxUIUtility.FindTMP(transform, "TMPDifficultyThreshold") ?? TaxUIUtility.FindSceneTMP("TMPDifficultyThreshold"); _button = GetComponentInChildren<Button>(true); if (_button != null) { _button.onClick.RemoveAllListeners(); _button.onClick.AddListener(() => _window?.OpenOfficeAsync(GameState.GameMode.NormalGame).Forget()); } BuildThumbnails(); Refresh(); if (!_initialized) { TaxSlotService.OnSlotsChanged.Subscribe(_ => Refresh()).AddTo(this); } _initialized = true;
        }
        /// <summary>
        /// Clones the first found cell until there are three, so two found cells get one clone.
        /// With none found, no views are built. Only the first three cells get a view, which is
        /// added if missing, then initialized and shown.
        /// </summary>
        private void BuildThumbnails() { _thumbnailViews.Clear(); if (_thumbnailLayout == null) return; var cells = TaxUIUtility.GetDirectChildrenByName(_thumbnailLayout, "TaxThumbnailCell"); if (cells.Count == 0) return; while (cells.Count < 3) { var clone = UIInputFactory.Create(_window.InputView.GenerationOwner, cells[0].gameObject, _thumbnailLayout, false); clone.name = "TaxThumbnailCell"; cells.Add(clone.transform); } for (var i = 0; i < 3; i++) { var cell = cells[i].GetComponent<TaxThumbnailCellView>(); if (cell == null) cell = cells[i].gameObject.AddComponent<TaxThumbnailCellView>(); cell.Initialize(); cells[i].gameObject.SetActive(true); _thumbnailViews.Add(cell); } }
        private void Refresh()
        {
            var slots = TaxSlotService.GetOrCreateSlots();

            // Views and slots are paired by index, stopping at the shorter of the two.
            for (var i = 0; i < _thumbnailViews.Count && i < slots.Length; i++)
                _thumbnailViews[i].Refresh(slots[i]);

            // The placeholder in the localized message is replaced with the name of the Inferno1
            // difficulty.
            if (_difficultyThresholdTMP != null)
                _difficultyThresholdTMP.text = LocalizedTextGetter.GetMessageData("ApplyFromDifficultyOf")
                    .Replace("<difficulty_name_threshold>",
                        LocalizedTextGetter.GetDifficultyName(GameState.Difficulty.Inferno1));
        }
    }
}
