// Stand-in for Unity (Audio module): AudioClip, AudioSource, AudioListener, AudioSettings, AudioMixer; playback is time only (no sound plays).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad = 0 }
    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2 }
    public enum AudioSpeakerMode { Stereo = 2 }

    // A placeholder clip (missing audio data): it keeps a length but holds no samples.
    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public float length { get; internal set; }
        public int channels { get; internal set; } = 2;
        public int frequency { get; internal set; } = 48000;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        /// <summary>
        /// This always reports Loaded, whereas Unity reports the clip's real load state.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly HashSet<AudioSource> Playing = new HashSet<AudioSource>();
        static bool _hooked;
        readonly List<float> _oneShots = new List<float>();
        float _time, _pitch = 1f, _volume = 1f;
        bool _playing;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get => _pitch; set => _pitch = Mathf.Clamp(value, -3f, 3f); }
        public float time
        {
            get => _time;
            set => _time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f;
        }
        public bool isPlaying => _playing || _oneShots.Count > 0;

        public void Play()
        {
            if (clip == null) return;
            if (!(enabled && gameObject.activeInHierarchy)) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            _playing = true;
            _time = 0f;
            Track(this);
        }

        public void Stop()
        {
            _playing = false;
            _time = 0f;
            _oneShots.Clear();
            Playing.Remove(this);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!(enabled && gameObject.activeInHierarchy)) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            _oneShots.Add(clip.length);
            Track(this);
        }

        static void Track(AudioSource source)
        {
            Playing.Add(source);
            if (_hooked) return;
            _hooked = true;
            EngineLoop.Register(EngineLoop.Phase.Update, Tick);
            EngineLoop.Resetting += () => Playing.Clear();
        }

        static readonly List<AudioSource> Scratch = new List<AudioSource>();
        /// <summary>
        /// Playback advances once per Update by the unscaled frame time multiplied by the absolute
        /// pitch, rather than on Unity's audio thread. For example, pitch -2 over a 0.1 s frame
        /// moves time forward 0.2 s, so a looping 1 s clip at 0.9 wraps to 0.1.
        /// </summary>
        static void Tick()
        {
            if (AudioListener.pause) return;
            Scratch.Clear(); Scratch.AddRange(Playing);
            foreach (var s in Scratch)
            {
                if (s == null) { Playing.Remove(s); continue; }
                if (!(s.enabled && s.gameObject.activeInHierarchy)) { s.Stop(); continue; }
                float step = Time.unscaledDeltaTime * Mathf.Abs(s._pitch);
                if (s._playing && s.clip != null)
                {
                    s._time += step;
                    float len = s.clip.length;
                    if (s._time >= len)
                    {
                        if (s.loop && len > 0f) s._time %= len;
                        else { s._playing = false; s._time = 0f; }
                    }
                }
                else s._playing = false;
                for (int i = s._oneShots.Count - 1; i >= 0; i--)
                    if ((s._oneShots[i] -= step) <= 0f) s._oneShots.RemoveAt(i);
                if (!s.isPlaying) Playing.Remove(s);
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
    }

    public sealed class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        /// <summary>
        /// These values are fixed, unlike Unity, which returns the output device's current
        /// settings; OnAudioConfigurationChanged is never raised here.
        /// </summary>
        public static AudioConfiguration GetConfiguration() =>
            new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000 };
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup(string path) { Path = path; name = path.Substring(path.LastIndexOf('/') + 1); }
        internal string Path { get; }
    }

    // Mixer assets are not loaded: a mixer is built with its group paths (always "Master"); an exposed
    // parameter exists once a value was set for it and keeps that value.
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _parameters = new Dictionary<string, float>(StringComparer.Ordinal);
        readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        public AudioMixer(params string[] groupPaths)
        {
            name = "AudioMixer";
            _groups.Add(new AudioMixerGroup("Master"));
            if (groupPaths == null) return;
            foreach (var p in groupPaths)
            {
                if (string.IsNullOrEmpty(p)) continue;
                string path = p.StartsWith("Master", StringComparison.Ordinal) ? p : "Master/" + p;
                if (_groups.Exists(g => g.Path == path)) continue;
                _groups.Add(new AudioMixerGroup(path));
            }
        }

        /// <summary>
        /// Unity returns false for a name the mixer does not expose, but here any non-empty name is
        /// accepted and stored.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name)) return false;
            _parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            if (name != null && _parameters.TryGetValue(name, out value)) return true;
            value = 0f;
            return false;
        }

        // Like Unity: groups whose path contains the sub-path (case-insensitive), in tree order.
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            if (string.IsNullOrEmpty(subPath)) return _groups.ToArray();
            return _groups.FindAll(g => g.Path.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
    }
}
