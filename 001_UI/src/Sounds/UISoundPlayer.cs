/*
 * Plays UI sound effects through one AudioSource, with a static Instance for callers. Each Play
 * method forwards its clip to the private PlaySE. PlaySE stops the source, records the clip on it,
 * and plays it at pitch 1.0, or 0.95 when isHigh is false. The stop helpers for the write and
 * telephone sounds act only when that clip was the last one set. Mute and UnMute toggle the shared
 * source, which also suppresses the notification overload that plays on another source.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Sounds
{
    public class UISoundPlayer : MonoBehaviour
    {
        [SerializeField] private AudioClip _cursorSE;
        [SerializeField] private AudioClip _confirmSE;
        [SerializeField] private AudioClip _pageSE;
        [SerializeField] private AudioClip _storagedSE;
        [SerializeField] private AudioClip _failedSE;
        [SerializeField] private AudioClip _rotateSE;
        [SerializeField] private AudioClip _connectedSE;
        [SerializeField] private AudioClip _stampSE;
        [SerializeField] private AudioClip _snapSE;
        [SerializeField] private AudioClip _writeSE;
        [FormerlySerializedAs("_focusSE")] [SerializeField] private AudioClip _countSE; // FormerlySerializedAsでSceneの参照もデシリアライズ時は変更しておく
        [SerializeField] private AudioClip _moneySE;
        [SerializeField] private AudioClip _telephoneSE;
        [SerializeField] private AudioClip _swishLowSE;
        [SerializeField] private AudioClip _notificationSE;

        private AudioSource _source;

        /// <summary>
        /// Set by the first Initialize; any later instance destroys its GameObject.
        /// </summary>
        public static UISoundPlayer Instance { get; private set; }

        /// <summary>
        /// isHigh でないときに下げるピッチ幅
        /// </summary>
        private const float PitchDownOffset = 0.05f;

        private const float DefaultPitch = 1.0f;

        /// <summary>
        /// シーン初期化時に呼ばれる初期化処理
        /// </summary>
        public void Initialize()
        {
            // Unity's null check also treats a destroyed earlier instance as absent, so a new one
            // can take over.
            if (!Instance)
            {
                Instance = this;
            }
            else if (Instance != this)
            {
                Destroy(gameObject);
            }

            // Needs an AudioSource on the same object. Without one, _source is null and every Play
            // and Stop call returns early.
            _source = gameObject.GetComponent<AudioSource>();
        }

        /// <summary>
        /// 移動演出中のSEを消す
        /// </summary>
        public void Mute()
        {
            // Silences every sound from the shared source and also blocks
            // PlayNotificationSE(AudioSource).
            _source.mute = true;
        }

        /// <summary>
        /// 移動演出終了後のSEを再開する
        /// </summary>
        public void UnMute()
        {
            _source.mute = false;
        }

        // 以下Play系メソッド群

        private void PlaySE(AudioClip clip, float pitchDownOffset, bool isHigh = true)
        {
            // A missing clip or source is ignored without error.
            if (!_source || !clip) return;

            StopSE(); // ClipでPlayが決められる仕様なのでPlay前に停止させる必要がある

            // The clip is stored on the source so StopWriteSE and StopTelephoneSE can tell which
            // sound was requested last; it stays set after playback ends.
            _source.clip = clip;

            if (isHigh)
            {
                _source.pitch = DefaultPitch; // 最高音
            }
            else
            {
                // Example: 1.0 - 0.05 = 0.95. The lowered pitch stays on the source until the next
                // call changes it or StopSE resets it.
                _source.pitch = DefaultPitch - pitchDownOffset; // 少しだけ低め
            }

            _source.PlayOneShot(_source.clip);
        }

        public void StopSE()
        {
            if (!_source) return;

            if (_source.isPlaying)
            {
                _source.Stop();
                // Pitch is reset only when something was playing.
                _source.pitch = DefaultPitch;
            }
        }

        public void PlaySE(AudioClip clip, bool isHigh = true)
        {
            if (!clip) return;

            // Public entry for any clip, using the same pitch rule as the named methods.
            PlaySE(clip, PitchDownOffset, isHigh);
        }

        public void PlayConfirmSE(bool isHigh = true)
        {
            PlaySE(_confirmSE, PitchDownOffset, isHigh);
        }

        public void PlayPageSE(bool isHigh = true)
        {
            PlaySE(_pageSE, PitchDownOffset, isHigh);
        }

        public void PlayCursorSE(bool isHigh = true)
        {
            PlaySE(_cursorSE, PitchDownOffset, isHigh);
        }

        public void PlayStoragedSE(bool isHigh = true)
        {
            PlaySE(_storagedSE, PitchDownOffset, isHigh);
        }

        public void PlayFailedSE(bool isHigh = true)
        {
            PlaySE(_failedSE, PitchDownOffset, isHigh);
        }

        public void PlayRotateSE(bool isHigh = true)
        {
            PlaySE(_rotateSE, PitchDownOffset, isHigh);
        }

        public void PlaySwishLowSE(bool isHigh = true)
        {
            PlaySE(_swishLowSE, PitchDownOffset, isHigh);
        }
        
        public void PlayConnectedSE(bool isHigh = true)
        {
            PlaySE(_connectedSE, PitchDownOffset, isHigh);
        }

        public void PlayStampSE(bool isHigh = true)
        {
            PlaySE(_stampSE, PitchDownOffset, isHigh);
        }

        public void PlaySnapSE(bool isHigh = true)
        {
            PlaySE(_snapSE, PitchDownOffset, isHigh);
        }

        public void PlayWriteSE(bool isHigh = true)
        {
            PlaySE(_writeSE, PitchDownOffset, isHigh);
        }

        public void StopWriteSE()
        {
            if (!_source || !_writeSE) return;
            // Stops only when the write sound was the last clip set; any other sound keeps
            // playing.
            if (_source.clip != _writeSE) return;

            StopSE();
        }

        public void PlayCountSE(bool isHigh = true)
        {
            PlaySE(_countSE, PitchDownOffset, isHigh);
        }

        public void PlayMoneySE(bool isHigh = true)
        {
            PlaySE(_moneySE, PitchDownOffset, isHigh);
        }

        public void PlayTelephoneSE(bool isHigh = true)
        {
            PlaySE(_telephoneSE, PitchDownOffset, isHigh);
        }

        public void StopTelephoneSE()
        {
            if (!_source || !_telephoneSE) return;
            // Same rule as StopWriteSE, applied to the telephone clip.
            if (_source.clip != _telephoneSE) return;

            StopSE();
        }

        public void PlayNotificationSE(bool isHigh = true)
        {
            PlaySE(_notificationSE, PitchDownOffset, isHigh);
        }

        // アイコン上の通知音
        // 渡された通知アイコン側のAudioSourceで再生する。UI SEがミュート中は鳴らさない。
        public void PlayNotificationSE(AudioSource notificationSource)
        {
            // Needs a target source and a notification clip. The UI source's mute is honoured only
            // when that source exists.
            if (!notificationSource || !_notificationSE ||
                (_source && _source.mute))
            {
                return;
            }

            notificationSource.clip = _notificationSE;
            // Always plays at the default pitch; the isHigh lowering never applies here.
            notificationSource.pitch = DefaultPitch;
            // Uses Play, not PlayOneShot, so a repeated notification on the same source restarts
            // the clip.
            notificationSource.Play();
        }
    }
}
