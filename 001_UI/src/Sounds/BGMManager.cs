/*
 * Plays looping background music on one AudioSource, picking the track per scene from a serialized
 * table that can give each entry its own volume. Awake keeps a single Instance, finds or builds
 * the source, and remembers the clip already on it as the fallback track. PlaySceneBGM looks up a
 * scene's clip and volume, stores them as the current scene track, and passes the clip to PlayBGM.
 * PlayBGM also routes the source to the mixer's BGM group and sets the volume, and
 * ResumeCurrentSceneBGM replays the stored track. Pausing, stopping and jingles act directly on
 * the same source.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Audio;
using Sounds.Scene;

namespace Sounds
{
    public class BGMManager : MonoBehaviour
    {

        [Serializable]
        private sealed class SceneBgmEntry
        {
            public string sceneName;
            public AudioClip bgm;

            /// <summary>
            /// The starting value of -1 makes the entry fall back to the default volume until a
            /// value of 0 or more is set.
            /// </summary>
            [Min(0f)] public float volume = -1f;

            public float ResolveVolume(float defaultVolume)
            {
                // With a default of 0.35, an entry at -1 gives 0.35 and an entry at 0.6 gives 0.6;
                // a value of 0 is kept and gives silence.
                return volume >= 0f ? volume : defaultVolume;
            }
        }

        [SerializeField] private SceneBgmEntry[] _sceneBgms = Array.Empty<SceneBgmEntry>();
        [SerializeField] private float _defaultVolume = 0.35f;


        public static BGMManager Instance
        {
            get;
            private set;
        }

        [SerializeField] private AudioSource _audioSource;
        /// <summary>
        /// Read from the source's clip in Awake and used when no scene track is stored.
        /// </summary>
        private AudioClip _mainBGM; // 自身にアタッチされている音源   

        private AudioClip _currentSceneBGM;
        private float _currentSceneVolume;

        private void Awake()
        {
            if (!Instance)
            {
                Instance = this;
            }
            else
            {
                Debug.LogWarning("More than one BGMManager in scene!");
                Destroy(this);
            }

            _audioSource = GetOrCreateAudioSource();
            if (!_audioSource)
            {
                return;
            }

            EnsureBgmLoop();
            // Whatever clip is already set on the source becomes the fallback track and the
            // starting scene track.
            _mainBGM = _audioSource.clip;
            _currentSceneBGM = _mainBGM;
            _currentSceneVolume = _defaultVolume;
            ApplyVolume(_currentSceneVolume);
        }

        public void PlayBGM(AudioClip bgm = null)
        {
            // A clip passed by the caller plays at the default volume unless it is the stored
            // scene track, which keeps the scene's volume; passing nothing replays the scene
            // track, or the fallback, at the scene volume.
            float resumeVolume = _defaultVolume;
            if (!bgm)
            {
                bgm = _currentSceneBGM ? _currentSceneBGM : _mainBGM;
                resumeVolume = _currentSceneVolume;
            }
            else if (bgm == _currentSceneBGM)
            {
                resumeVolume = _currentSceneVolume;
            }

            if (!_audioSource)
            {
                return;
            }
            if (!bgm)
            {
                return;
            }

            EnsureBgmLoop();
            RefreshMixerGroup();
            // The volume and mixer group are applied even when the clip is already playing, so a
            // call can change the volume without restarting the track.
            ApplyVolume(resumeVolume);

            // If the same clip is already playing, it keeps running instead of starting again from
            // the beginning.
            if (_audioSource.clip == bgm && _audioSource.isPlaying)
            {
                return;
            }

            _audioSource.clip = bgm;
            _audioSource.Play();
        }

        public void PlaySceneBGM(string sceneName)
        {
            AudioClip sceneBgm = FindSceneBGM(sceneName, out float volume);
            // A scene with no entry leaves the current track and volume unchanged.
            if (!sceneBgm)
            {
                return;
            }

            _currentSceneBGM = sceneBgm;
            _currentSceneVolume = volume;
            PlayBGM(_currentSceneBGM);
        }

        public void ResumeCurrentSceneBGM()
        {
            PlayBGM();
        }

        public async UniTask PauseBGM(float stopTime)
        {
            // Stop rewinds the source, so after the wait the clip starts again from its beginning.
            _audioSource?.Stop();
            await UniTask.Delay(TimeSpan.FromSeconds(stopTime));
            EnsureBgmLoop();
            _audioSource?.Play();
        }

        public void StopBGM()
        {
            _audioSource?.Stop();
        }

        // Result画面のジングル再生用
        public void PlayJingle(AudioClip clip)
        {
            if (!_audioSource)
            {
                return;
            }
            // Stopping first silences the BGM; the jingle then plays as a one-shot on the same
            // source and is scaled by its volume.
            _audioSource.Stop();
            _audioSource.PlayOneShot(clip);
        }

        public bool IsBGMPlaying()
        {
            if (!_audioSource)
            {
                return false;
            }
            return _audioSource.isPlaying;
        }

        private AudioClip FindSceneBGM(string sceneName, out float volume)
        {
            volume = _defaultVolume;
            // The volume is set to the default first, so every null return also hands back the
            // default volume.
            if (string.IsNullOrEmpty(sceneName) || _sceneBgms == null)
            {
                return null;
            }

            for (int i = 0; i < _sceneBgms.Length; i++)
            {
                SceneBgmEntry entry = _sceneBgms[i];
                // The first entry whose name matches is used; null entries are skipped.
                if (entry == null || entry.sceneName != sceneName)
                {
                    continue;
                }

                volume = entry.ResolveVolume(_defaultVolume);
                return entry.bgm;
            }

            return null;
        }

        private AudioSource GetOrCreateAudioSource()
        {
            AudioSource source = _audioSource;
            if (!source)
            {
                // Without a serialized source, a child named BGMSource is reused or created, and
                // it is given an AudioSource if it has none.
                Transform child = transform.Find("BGMSource");
                if (!child)
                {
                    child = new GameObject("BGMSource").transform;
                    child.SetParent(transform, false);
                }

                source = child.GetComponent<AudioSource>();
                if (!source)
                {
                    source = child.gameObject.AddComponent<AudioSource>();
                }
            }

            if (!source)
            {
                return null;
            }

            // These settings are forced on any source found or created, so the BGM does not start
            // on awake and always loops.
            source.playOnAwake = false;
            source.loop = true;
            source.volume = _defaultVolume;
            return source;
        }

        private void EnsureBgmLoop()
        {
            if (!_audioSource)
            {
                return;
            }
            _audioSource.loop = true;
        }

        private void ApplyVolume(float volume)
        {
            if (!_audioSource)
            {
                return;
            }

            // Negative volumes are clamped to 0.
            _audioSource.volume = Mathf.Max(0f, volume);
        }

        private void RefreshMixerGroup()
        {
            // A group set in the inspector or by an earlier call is kept; only a source with no
            // group gets the first group the mixer returns for BGM.
            if (!_audioSource || _audioSource.outputAudioMixerGroup)
            {
                return;
            }

            AudioMixer mixer = AudioMixerRegistry.GetAudioMixer();
            if (!mixer)
            {
                return;
            }

            AudioMixerGroup[] groups = mixer.FindMatchingGroups("BGM");
            if (groups != null && groups.Length > 0)
            {
                _audioSource.outputAudioMixerGroup = groups[0];
            }
        }
    }
}
