/*
 * Shows one ranking entry: the difficulty label goes in as given, and the time goes in formatted
 * by NumberFormatter.FormatTime, each in its own TextMeshPro field.
 */
using TMPro;
using UnityEngine;
using Utility.StringFormatter;

namespace Scene.TitleScene
{
    public class RankingText : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _difficultyTMP;
        [SerializeField] private TextMeshProUGUI _timeTMP;

        public void SetText(string difficulty, float time)
        {
            _difficultyTMP.text = difficulty;
            _timeTMP.text = NumberFormatter.FormatTime(time);
        }
    }
}
