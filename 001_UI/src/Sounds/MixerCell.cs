/*
 * Holds one volume row's slider and header label for MixerVolumeController, which clones it per
 * group. Initialize fixes the slider range to 0–1 to match the 0–1 values written into it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Sounds
{
    public class MixerCell : MonoBehaviour
    {
        [SerializeField] private Slider _slider;
        [SerializeField] private TextMeshProUGUI _headerTMP;

        public Slider Slider => _slider;
        public TextMeshProUGUI HeaderTMP => _headerTMP;

        public void Initialize()
        {
            SetSliderRange();
        }

        private void SetSliderRange()
        {
            _slider.minValue = 0f;
            _slider.maxValue = 1f;
        }
    }
}
