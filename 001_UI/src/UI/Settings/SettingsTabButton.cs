/*
 * Tab button for the settings window. Initialize stores the tab's index and emits it on
 * OnTabClicked each time the button is clicked. SetSelected disables the button of the selected
 * tab.
 */
using R3;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Settings
{
    [RequireComponent(typeof(Button))]
    public class SettingsTabButton : MonoBehaviour
    {
        private readonly Subject<int> _onTabClicked = new Subject<int>();
        public Observable<int> OnTabClicked => _onTabClicked;

        [SerializeField] Button _button;
        int _tabIndex;

        public void Initialize(int tabIndex)
        {
            _tabIndex = tabIndex;
            // The button must be assigned in the scene or prefab. Each Initialize call adds one
            // more click listener.
            if (!_button) throw new System.InvalidOperationException("Settings tab requires its authored Button.");
            _button.onClick.AddListener(() => _onTabClicked.OnNext(_tabIndex));
        }

        public void SetSelected(bool isSelected)
        {
            // The selected tab is made non-interactable, so clicking it again does nothing.
            _button.interactable = !isSelected;
        }

        private void OnDestroy()
        {
            // Completes the stream before disposing it, so subscribers see the end when the button
            // is destroyed.
            _onTabClicked.OnCompleted();
            _onTabClicked.Dispose();
        }
    }
}
