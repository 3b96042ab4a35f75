// Stand-in for Unity (Video module): VideoClip and VideoPlayer; prepare/play advance with the frame loop, no picture or sound.
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane = 0, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, Direct = 2 }

    // A placeholder clip (missing video data): it keeps a length and a picture size.
    public sealed class VideoClip : Object
    {
        VideoClip() { }
        public double length { get; internal set; }
        public uint width { get; internal set; } = 1920;
        public uint height { get; internal set; } = 1080;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        static readonly HashSet<VideoPlayer> Active = new HashSet<VideoPlayer>();
        static bool _hooked;

        VideoClip _clip;
        bool _preparing, _prepared, _playRequested, _playing;
        long _frame = -1;

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoClip clip
        {
            get => _clip;
            set { if (_clip == value) return; _clip = value; Stop(); }
        }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public Texture texture { get; private set; }
        public double time { get; set; }
        public double length => _clip != null ? _clip.length : 0d;

        /// <summary>
        /// Preparation finishes on the first Update tick after the call, while Unity prepares
        /// asynchronously and may take several frames.
        /// </summary>
        public void Prepare()
        {
            if (_prepared || _preparing) return;
            _preparing = true;
            Track(this);
        }

        public void Play()
        {
            if (_playing) return;
            _playRequested = true;
            if (!_prepared) _preparing = true;
            Track(this);
        }

        public void Stop()
        {
            _preparing = _prepared = _playRequested = _playing = false;
            _frame = -1;
            time = 0d;
            texture = null;
            Active.Remove(this);
        }

        static void Track(VideoPlayer player)
        {
            Active.Add(player);
            if (_hooked) return;
            _hooked = true;
            EngineLoop.Register(EngineLoop.Phase.Update, Tick);
            EngineLoop.Resetting += () => Active.Clear();
        }

        static readonly List<VideoPlayer> Scratch = new List<VideoPlayer>();
        static void Tick()
        {
            Scratch.Clear(); Scratch.AddRange(Active);
            foreach (var p in Scratch)
            {
                if (p == null) { Active.Remove(p); continue; }
                if (!(p.enabled && p.gameObject.activeInHierarchy)) continue;
                try { p.Advance(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        void Advance()
        {
            if (_preparing)
            {
                if (_clip == null)
                {
                    Stop();
                    errorReceived?.Invoke(this, "VideoPlayer cannot play: no video clip is set.");
                    return;
                }
                _preparing = false;
                _prepared = true;
                texture = new Texture { name = _clip.name, width = (int)_clip.width, height = (int)_clip.height };
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!_prepared) { Active.Remove(this); return; }
            if (_playRequested && !_playing)
            {
                _playRequested = false;
                _playing = true;
                _frame = -1;
                started?.Invoke(this);
            }
            if (!_playing) { Active.Remove(this); return; }
            if (_frame >= 0) time += Time.unscaledDeltaTime;
            // frameIdx counts Update ticks since playback started, not video frames at the clip's
            // frame rate as in Unity.
            _frame++;
            if (sendFrameReadyEvents) frameReady?.Invoke(this, _frame);
            if (!_playing || time < length) return;
            if (isLooping) { time = 0d; _frame = -1; }
            else { _playing = false; time = 0d; _frame = -1; }
            loopPointReached?.Invoke(this);
        }
    }
}
