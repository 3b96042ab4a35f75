/*
 * Shows a summary card for a starting land: its biome background and icon, an owner line, the
 * biome name, and one cell for each harvestable type with its placed count. The cells are cloned
 * from a hidden prefab through UIInputFactory under an input owner. That owner is the one injected
 * through InitializeGenerationOwner when there is one, and otherwise the view's own. Each
 * SetByInitialPointData call destroys the previous clones before building new ones, so the card
 * reflects only the latest data.
 */
using System.Collections.Generic;
using Map.Biome;
using Map.Initializer;
using TMPro;
using UI.OfficeUI.Cell;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UI.Interaction;

namespace UI.OfficeUI
{
    public class InitialGridSummary : MonoBehaviour
        , IUIInputGeneratedOwner
    {
        [SerializeField] private UIInputView _generationView;
        private UIInputOwner _generatedOwner;
        /// <summary>
        /// An injected owner takes precedence, and the serialized view's owner is used only when
        /// none was injected.
        /// </summary>
        private UIInputOwner GenerationOwner =>
            _generatedOwner ?? _generationView.GenerationOwner;
        public void InitializeGenerationOwner(UIInputOwner owner)
        {
            if (owner == null)
            {
                throw new System.ArgumentNullException(nameof(owner));
            }
            // The owner is validated before it is stored, so a bad owner fails here rather than
            // later at cell creation.
            owner.Validate();
            _generatedOwner = owner;
        }
        [SerializeField] private HarvestableSummaryCell _harvestableSummaryCellPrefab;
        [SerializeField] private LayoutGroup _layoutGroupHarvestable;
        [SerializeField] private Image[] _imageBgPanelBiome;
        [SerializeField] private BiomeIcon _biomeIcon;
        [SerializeField] private CanvasGroup _canvasGroup;
        private readonly List<HarvestableSummaryCell> _clonesHarvestableSummaryCell = new();
        private EventTrigger _hoverSelectButtonEventTrigger;
        [SerializeField] private TextMeshProUGUI _tmpOwner;
        [SerializeField] private TextMeshProUGUI _tmpName;

        public void Initialize()
        {
            // The prefab is a scene template and is hidden, so only the clones appear in the
            // layout.
            _harvestableSummaryCellPrefab.gameObject.SetActive(false);
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable = true;
        }

        void ResetHarvestable()
        {
            // Only the tracked clones are destroyed, never the template prefab. Unity defers
            // Destroy to the end of the frame, and the list is cleared at once.
            foreach (var clone in _clonesHarvestableSummaryCell)
            {
                Destroy(clone.gameObject);
            }

            _clonesHarvestableSummaryCell.Clear();
        }

        private void SetSprite(BiomeType type)
        {
            foreach (var currentImage in _imageBgPanelBiome)
            {
                currentImage.sprite = BiomeTypes.GetBgSprite(type);
            }

            _biomeIcon.SetBiome(type);
        }

        public void SetByInitialPointData(InitialPointData initialPointData,
            string ownerName = null)
        {
            ResetHarvestable();
            
            foreach (var (harvestableType, placedCount) in initialPointData.harvestableInfo)
            {
                CreateCloneSummaryCell(harvestableType, placedCount);
            }

            SetSprite(initialPointData.biomeType);
            // If no owner name is given, a random one for the biome is used, so repeated calls
            // without a name can show different owners.
            ownerName ??= LandNames.GetRandomOwnerName(initialPointData.biomeType);
            
            string text = Utility.Localization.LocalizedTextGetter.GetMessageData("LandOwnerName");
            // The localized template holds the literal placeholder "<owner_name>", which is
            // replaced here with the chosen name.
            _tmpOwner.text = text.Replace("<owner_name>", ownerName);
            _tmpName.text = LandNames.GetBiomeName(initialPointData.biomeType);
        }

        private void CreateCloneSummaryCell(Harvestable.HarvestableType harvestableType, int placedCount)
        {
            var cell =
                UIInputFactory.Create(
                    GenerationOwner,
                    _harvestableSummaryCellPrefab,
                    _layoutGroupHarvestable.transform,
                    false);
            cell.SetHarvestable(harvestableType, placedCount);
            cell.gameObject.SetActive(true);
            _clonesHarvestableSummaryCell.Add(cell);
        }
    }
}
