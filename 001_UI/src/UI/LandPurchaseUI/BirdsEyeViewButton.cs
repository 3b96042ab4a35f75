/*
 * Opens the birds-eye view at the player's position from shortcut entries. Initialize runs once,
 * checks each entry view, and registers EnterBirdsEyeView with its router, with an availability
 * check that reports false while the view is open. EnterBirdsEyeView returns silently if the
 * manager is not set up, there is no player, the game is ending, or the view is already open;
 * otherwise it activates the manager's GameObject and then calls Open.
 */
using System;
using Player;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace UI.LandPurchaseUI
{
    public class BirdsEyeViewButton : MonoBehaviour
    {
        [SerializeField] BirdsEyeCameraManagerMono _birdsEyeCameraManagerMono;
        [SerializeField] Button[] _buttons;
        [SerializeField] UIInputView[] _inputEntries;

        bool _initialized;

        public void Initialize()
        {
            // A second call returns early, so entries are never registered twice.
            if (_initialized)
                return;
            if (!_birdsEyeCameraManagerMono || _inputEntries == null || _inputEntries.Length == 0)
                throw new InvalidOperationException(
                    "BirdsEye button input entries must be assigned.");

            foreach (var view in _inputEntries)
            {
                if (!view || !view.ShortcutButton || view.Router == null)
                    throw new InvalidOperationException(
                        "BirdsEye entry view is not initialized.");
                // The availability lambda is evaluated against the manager each time, so shortcuts
                // become available again as soon as the view closes.
                view.ShortcutButton.Initialize(
                    view.Router,
                    EnterBirdsEyeView,
                    null,
                    () => !_birdsEyeCameraManagerMono.IsOnBirdsEyeView(),
                    true);
            }

            _initialized = true;
        }

        void EnterBirdsEyeView()
        {
            if (!_birdsEyeCameraManagerMono || !_birdsEyeCameraManagerMono.IsSetup || !PlayerMover.Instance)
                return;
            if (GameState.GameStateManager.Instance && GameState.GameStateManager.Instance.IsEndingGame())
                return;
            if (_birdsEyeCameraManagerMono.IsOnBirdsEyeView()) return;

            var worldPosition = PlayerMover.Instance.transform.position;
            _birdsEyeCameraManagerMono.gameObject.SetActive(true);
            _birdsEyeCameraManagerMono.Open(worldPosition);
        }

    }
}
