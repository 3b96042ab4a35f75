/*
 * Builds the sound settings page, with one slider row per mixer group bound to an exposed mixer
 * parameter named after the group plus "Volume". InitializeAsync wires the reset button and adds a
 * MixerPreviewPlayer. SlidersInitialize then clones the template cell for each group, seeding each
 * slider from the decibel value stored on ZalraliaSceneManager. Moving a slider snaps it to tenths
 * and writes decibels to the mixer, or to the mute controller's restore value while muted. It also
 * records the value on the scene manager and plays a preview when the step changes. Closing the
 * page saves user settings.
 */
using Cysharp.Threading.Tasks;
using Scene;
using System.Collections.Generic;
using System.Threading;
using UI.Interaction;
using UI.Settings;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Utility.ZALRALIAApp;
using Utility.SaveData;
using TMPro;
using System.Text;

namespace Sounds
{
    public class MixerVolumeController : MonoBehaviour, ISettingsPage
    {
        [SerializeField] private UIInputView _generationView;
        [SerializeField] AudioMixer _mixer;
        [SerializeField] MixerCell _mixerCell;
        [SerializeField] LayoutGroup _slidersLayoutGroup;
        [SerializeField] private Button _setDefaultButton;

        /// <summary>
        /// Kept separate from _isInitialized because SlidersInitialize is public and has its own
        /// once-only guard.
        /// </summary>
        private bool isSlidersInitialize;
        private bool _isInitialized;

        // ミキサー系の命名規則
        private const string VolumeParamName = "Volume";
        /// <summary>
        /// Floor for the converted decibel value; anything lower from ZeroOneToDecivel is raised to
        /// -80.
        /// </summary>
        private const float MinDb = -80f;
        
        UIInputOwner GenerationOwner => _generationView.GenerationOwner;

        /// <summary>
        /// 指定された音量設定項目の初期値を取得。
        /// </summary>
        public static float GetDefaultVolume(string volumeParamName)
        {
            // Returns 0 for a name with no entry in DEFAULT_VOLUMES.
            return VolumeParams.DEFAULT_VOLUMES.GetValueOrDefault(volumeParamName);
        }

        /// <summary>
        /// Row order on the page. Each name plus "Volume" is the mixer parameter and lookup key, so
        /// "SE" becomes "SEVolume".
        /// </summary>
        private readonly List<string> _groupNames = new()
        {
            "Master",
            "SE",
            "UI",
            "MapObjects",
            "Player",
            "BGM",
            "Voice",
        };

        /// <summary>
        /// Per parameter name, the last step (0–10) that either triggered or seeded a preview.
        /// </summary>
        private readonly Dictionary<string, int> _lastPreviewStep = new();
        // 音量グループ名から MixerCell を引くキャッシュ。既定値に戻す際のスライダー更新に使う。
        private readonly Dictionary<string, MixerCell> _mixerCells = new();
        private MixerPreviewPlayer _previewPlayer;
        [SerializeField] List<MixerPreviewDefinition> _previewDefinitions;
        /// <summary>
        /// Steps are integers, so a threshold of 1 previews on every step change and never for
        /// movement within one step.
        /// </summary>
        private const int PreviewStepThreshold = 1;

        /// <summary>
        /// ISettingsPage 契約：初期化を行う。
        /// </summary>
        public UniTask InitializeAsync(CancellationToken cancellationToken)
        {
            if (_isInitialized)
            {
                return UniTask.CompletedTask;
            }

            // Checked before the flag is set, so a cancelled call leaves the page uninitialized
            // and it can be retried.
            cancellationToken.ThrowIfCancellationRequested();
            _isInitialized = true;

            // The template row is hidden because it only serves as a source for clones;
            // SlidersInitialize destroys it.
            _mixerCell.gameObject.SetActive(false);
            _setDefaultButton.onClick.AddListener(SetDefaultVolumes);

            // Created before SlidersInitialize because the slider listeners call into it.
            _previewPlayer = gameObject.AddComponent<MixerPreviewPlayer>();
            _previewPlayer.Initialize(_previewDefinitions);

            SlidersInitialize();

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// ISettingsPage 契約：ページを開いた時に呼ばれる。
        /// </summary>
        public void OnPageOpen() { }

        /// <summary>
        /// ISettingsPage 契約：ページを閉じた時に呼ばれる。
        /// サウンド設定の保存をここで確定する。
        /// </summary>
        public void OnPageClose()
        {
            ZalraliaSaveDataAccessor.SaveUserSettingsData();
        }

        private void MixerVolumeChange(string volumeGroupName, float slider01, Slider slider)
        {
            // 外部からの直接変更で0以下/1超の値が来ても段数計算が壊れないようガード。
            slider01 = Mathf.Clamp(slider01, 0.0001f, 1.0f);

            // 0.1刻みの段数へ吸着させる。表示値も吸着後の値で更新する。
            const float step = 0.1f;
            // Example: 0.37 / 0.1 = 3.7 rounds to step 4, giving quantized 0.4. The clamp floor of
            // 0.0001 gives step 0 and quantized 0.
            int newStep = Mathf.RoundToInt(slider01 / step);
            float quantized = step * newStep;
            // Set without notify, so writing the snapped value does not raise onValueChanged and
            // re-enter this method.
            slider.SetValueWithoutNotify(quantized);

            // The mixer always gets the snapped value, not the raw slider value.
            ApplyToMixer(volumeGroupName, quantized);

            // 試聴は「前にプレビューした段数から閾値以上動いたとき」だけ鳴らす。
            if (!_lastPreviewStep.TryGetValue(volumeGroupName, out int lastStep))
            {
                // A group with no recorded step always previews on its first change.
                _lastPreviewStep[volumeGroupName] = newStep;
                _previewPlayer.PlayPreview(volumeGroupName);
                return;
            }

            if (Mathf.Abs(newStep - lastStep) >= PreviewStepThreshold)
            {
                _lastPreviewStep[volumeGroupName] = newStep;
                _previewPlayer.PlayPreview(volumeGroupName);
            }
        }

        /// <summary>
        /// 指定された0-1の音量値を指定されたボリュームグループに適用
        /// </summary>
        /// <param name="volumeGroupName"></param>
        /// <param name="slider01"></param>
        private void ApplyToMixer(string volumeGroupName, float slider01)
        {
            // デシベル値に変換
            float db = slider01.ZeroOneToDecivel();
            if (db < MinDb)
            {
                db = MinDb;
            }

            // いまミュートされているグループは、
            // スライダーを動かしても復元値にだけ反映して、効いている値はそのままにする。
            // 戻ったときにスライダーの位置へ跳ねないための措置。
            if (AudioMixerMuteController.IsMuted(volumeGroupName))
            {
                AudioMixerMuteController.UpdateRestoreValue(volumeGroupName, db);
            }
            else
            {
                _mixer.SetFloat(volumeGroupName, db);
            }

            // シーン側にも保存し、シーン再生成時に復元できるようにする
            ZalraliaSceneManager.SetSoundDB(volumeGroupName, db);
        }

        /// <summary>
        /// LayoutGroup の子として MixerCell を生成し、初期化する。
        /// </summary>
        private MixerCell CreateMixerCell(MixerCell copyFrom, string headerText, float initialSlider01)
        {
            var cell = UIInputFactory.Create(GenerationOwner, copyFrom, _slidersLayoutGroup.transform, false);

            cell.Initialize();
            cell.HeaderTMP.text = headerText;
            // Set without notify, so seeding the slider does not trigger a volume change or a
            // preview.
            cell.Slider.SetValueWithoutNotify(Mathf.Clamp(initialSlider01, 0.0001f, 1.0f));

            return cell;
        }

        /// <summary>
        /// 全音量設定を既定値に戻し、ミキサー・シーン保存（ZalraliaSceneManager）に反映する操作。
        /// 既定に戻すボタンから呼び出される。
        /// </summary>
        private void SetDefaultVolumes()
        {
            // Iterates DEFAULT_VOLUMES, not _groupNames. A key with no matching row only updates
            // the mixer and the scene manager.
            foreach (var (volumeGroupName, initialSlider01) in VolumeParams.DEFAULT_VOLUMES)
            {
                // 既定値をそのまま使う。MixerVolumeChange のように段数へ吸着させると、
                // スライダーと効いている音量が既定値からずれてしまう。
                float value = Mathf.Clamp(initialSlider01, 0.0001f, 1.0f);

                ApplyToMixer(volumeGroupName, value);

                if (_mixerCells.TryGetValue(volumeGroupName, out var cell))
                {
                    // Set without notify, so the reset skips MixerVolumeChange with its snapping
                    // and preview.
                    cell.Slider.SetValueWithoutNotify(value);
                }

                // 吸着済みの段数を既定値に合わせ、ここから動かした時だけ試聴を鳴らす
                _lastPreviewStep[volumeGroupName] = Mathf.RoundToInt(value / 0.1f);
            }
        }

        public void SlidersInitialize()
        {
            if (isSlidersInitialize) return;

            foreach (var name in _groupNames)
            {
                // Example: "BGM" gives "BGMVolume", which serves as the mixer parameter, the scene
                // key and the preview key.
                var volumeGroupName = new StringBuilder().Append(name).Append(VolumeParamName).ToString();

                // シーン側にDB値が保存されているのでそれを取得
                float sliderDB = ZalraliaSceneManager.GetSoundDB(volumeGroupName);

                // DB値を0-1の値に変換
                float slider01 = sliderDB.DecibelToZeroOne();
                // Clamped the same way as user input, so a silent or out-of-range stored value
                // still puts the slider within range.
                slider01 = Mathf.Clamp(slider01, 0.0001f, 1.0f);

                var cell = CreateMixerCell(_mixerCell, name, slider01);
                // volumeGroupName and cell are declared inside the loop, so each lambda captures
                // its own row.
                cell.Slider.onValueChanged.AddListener((value) =>
                {
                    MixerVolumeChange(volumeGroupName, value, cell.Slider);
                });

                cell.gameObject.SetActive(true);
                // Add throws on a repeated key; the names in _groupNames are distinct.
                _mixerCells.Add(volumeGroupName, cell);
                // Seeding the step means opening the page previews nothing until a slider leaves
                // its starting step.
                int initialStep = Mathf.RoundToInt(slider01 / 0.1f);
                _lastPreviewStep[volumeGroupName] = initialStep;
            }

            // The template is destroyed only after every clone has been made from it.
            Destroy(_mixerCell.gameObject);

            isSlidersInitialize = true;
        }
    }
}
