/*
 * Plays looping tutorial videos picked by a row of buttons, highlights the chosen button, and
 * shows playback progress in a fill image. Start checks the required references and disables the
 * component if they are missing. Otherwise it binds each button index to the clip and highlight
 * image at the same index, so _videoClips and _selected must hold at least as many entries as
 * _videoButtons. PlayClip prepares the player asynchronously and starts playback from the
 * prepareCompleted callback, while Update maps player time to the fill amount every frame.
 */
using Telemetry;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace UI.OfficeUI
{
    public class HowToPlayUIManager : MonoBehaviour
    {
        [SerializeField] private VideoClip[] _videoClips;
        [SerializeField] private Button[] _videoButtons;
        [SerializeField] private Image[] _selected;
        [SerializeField] private VideoPlayer _videoPlayer;
        [SerializeField] private Image _playbackProgressFill;

        private ErrorDiagnosticVideoObserver _diagnostics;

        private void Awake()
        {
            // The diagnostic observer may be null, so every later use of it goes through the
            // null-conditional operator.
            _diagnostics =
                ErrorDiagnosticVideoObserver.TryCreate(
                    _videoPlayer,
                    ErrorDiagnosticVideoSite.HowToPlayUI);
        }

        private void OnDestroy()
        {
            _diagnostics?.Dispose();
        }

        public void OpenHowToPlayUI()
        {
            HideAllSelected();
            // Opening always resets the view to the first video and its highlight.
            _selected[0].enabled = true;
            PlayClip(0);
        }

        private void Start()
        {
            if (_videoPlayer == null)
            {
                Debug.LogError($"{nameof(HowToPlayUIManager)}: VideoPlayer が未設定です。");
                enabled = false;
                return;
            }

            if (_videoButtons == null || _videoButtons.Length == 0)
            {
                Debug.LogError($"{nameof(HowToPlayUIManager)}: VideoButtons が未設定/空です。");
                enabled = false;
                return;
            }

            // Each button reads the clip at its own index, so fewer clips than buttons would index
            // out of range.
            if (_videoClips == null || _videoClips.Length < _videoButtons.Length)
            {
                Debug.LogError($"{nameof(HowToPlayUIManager)}: VideoClips が未設定、またはボタン数より少ないです。");
                enabled = false;
                return;
            }

            _videoPlayer.isLooping = true;
            if (_playbackProgressFill != null)
            {
                _playbackProgressFill.fillAmount = 0f;
            }

            for (int i = 0; i < _videoButtons.Length; i++)
            {
                // A per-iteration copy is captured so that each listener keeps its own index
                // rather than the loop's final value.
                int index = i;
                var selectedIndex = i;
                _videoButtons[i].onClick.AddListener(() =>
                {
                    PlayClip(index);
                    HideAllSelected();
                    _selected[selectedIndex].enabled = true;
                });
            }
        }

        private void HideAllSelected()
        {
            foreach (var item in _selected)
                item.enabled = false;
        }

        private void Update()
        {
            UpdatePlaybackProgress();
        }

        private void PlayClip(int index)
        {
            var nextClip = _videoClips[index];
            if (nextClip == null)
            {
                Debug.LogWarning($"{nameof(HowToPlayUIManager)}: VideoClip[{index}] が null です。");
                return;
            }

            _videoPlayer.clip = nextClip;
            // Stop followed by Prepare restarts loading of the new clip. Playback begins only in
            // OnPrepared.
            _videoPlayer.Stop();
            _diagnostics?.Begin(DiagnosticStage.Prepare);
            _videoPlayer.Prepare();
            // Removing the handler before adding it keeps a single subscription when clips are
            // switched quickly before preparation finishes.
            _videoPlayer.prepareCompleted -= OnPrepared;
            _videoPlayer.prepareCompleted += OnPrepared;
            if (_playbackProgressFill)
            {
                _playbackProgressFill.fillAmount = 0f;
            }
        }

        private void OnPrepared(VideoPlayer source)
        {
            source.prepareCompleted -= OnPrepared;
            source.Play();
        }

        private void UpdatePlaybackProgress()
        {
            if (!_playbackProgressFill || !_videoPlayer)
            {
                return;
            }

            var length = _videoPlayer.length;
            // An unknown or near-zero length would divide by about zero, so the bar is reset
            // instead.
            if (length <= 0.0001)
            {
                _playbackProgressFill.fillAmount = 0f;
                return;
            }

            // For example, a 20 s clip at 5 s gives a fill of 0.25. Clamping keeps the value in 0
            // to 1 if time runs past length.
            var normalized = (float)(_videoPlayer.time / length);
            _playbackProgressFill.fillAmount = Mathf.Clamp01(normalized);
        }
    }
}
