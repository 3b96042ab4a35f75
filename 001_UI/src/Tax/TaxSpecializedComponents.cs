/*
 * Two small cell views fill labels in the Tax window. The timer cell shows a localized section
 * header and the time range of its slot for a game mode, and the thumbnail cell shows the name of
 * a slot's effect. Each finds its labels in Initialize, so a Refresh before that writes nothing.
 */
using R3;
using DG.Tweening;
using GameState;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace Tax
{
    public sealed class TaxTimerCellView : MonoBehaviour
    {
        private TextMeshProUGUI _tmpHeader;
        private TextMeshProUGUI _tmpTime;

        public void Initialize(int slotIndex, GameMode gameMode)
        {
            _tmpHeader = TaxUIUtility.FindTMP(transform, "TMPHeader");
            _tmpTime = TaxUIUtility.FindTMP(transform, "TMPTaxEffect");
            Refresh(slotIndex, gameMode);
        }

        public void Refresh(int slotIndex, GameMode gameMode)
        {
            // The null checks let a cell that lacks a TMPHeader or TMPTaxEffect child still fill
            // its other label.
            if (_tmpHeader)
            {
                _tmpHeader.text = LocalizedTextGetter.GetMessageData($"TaxSection{slotIndex}");
            }

            if (_tmpTime)
            {
                _tmpTime.text = TaxSlotConstants.FormatRange(slotIndex, gameMode);
            }
        }
    }

    public sealed class TaxThumbnailCellView : MonoBehaviour
    {
        private TextMeshProUGUI _tmpName;

        public void Initialize()
        {
            _tmpName = TaxUIUtility.FindTMP(transform, "TMPTaxName");
        }

        public void Refresh(TaxSlotData slot)
        {
            if (_tmpName)
            {
                _tmpName.text = TaxEffectRegistry.GetName(slot.EffectID);
            }
        }
    }
}
