/*
 * Switches the look of a two-option toggle by activating one of two objects and setting the two
 * label texts. Each reference is optional and skipped when unassigned. ButtonTargetGraphic exposes
 * a graphic for other code to use.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// 2択トグルの見た目を、表示ON/OFF・文字差し替えだけで切り替える。
    /// Toggle値やスクロール位置には触れない。
    /// </summary>
    public sealed class ToggleSwitchVisuals : MonoBehaviour
    {
        [SerializeField] private GameObject _toggleLeft;
        [SerializeField] private GameObject _toggleRight;
        [SerializeField] private TMPro.TMP_Text _leftLabel;
        [SerializeField] private TMPro.TMP_Text _rightLabel;

        [SerializeField] private Graphic _buttonTargetGraphic;

        public Graphic ButtonTargetGraphic => _buttonTargetGraphic;

        public void SetRightSelected(bool isRightSelected)
        {
            // When both objects are assigned, exactly one side is active after the call.
            if (_toggleLeft)
                _toggleLeft.SetActive(!isRightSelected);
            if (_toggleRight)
                _toggleRight.SetActive(isRightSelected);
        }

        public void SetLabels(string left, string right)
        {
            if (_leftLabel)
                _leftLabel.text = left;
            if (_rightLabel)
                _rightLabel.text = right;
        }
    }
}
