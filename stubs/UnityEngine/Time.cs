// Stand-in for Unity (UnityEngine core): Time, advanced by EngineLoop.Step (deterministic frame time).
namespace UnityEngine
{
    /// <summary>
    /// Clock values are internal fields stepped by engine code, so realtimeSinceStartup is frame
    /// time rather than Unity's wall clock, and maximumDeltaTime is internal here but public in
    /// Unity.
    /// </summary>
    public static class Time
    {
        static float _timeScale = 1f;
        internal static double _time, _unscaledTime, _realtime, _fixedTime, _fixedUnscaledTime;
        internal static float _deltaTime, _unscaledDeltaTime;
        internal static int _frameCount;
        internal static bool _inFixedStep;

        public static float time => _inFixedStep ? (float)_fixedTime : (float)_time;
        public static float deltaTime => _inFixedStep ? fixedDeltaTime : _deltaTime;
        public static float unscaledTime => (float)_unscaledTime;
        public static double unscaledTimeAsDouble => _unscaledTime;
        public static float unscaledDeltaTime => _unscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)_fixedTime;
        public static float fixedUnscaledTime => (float)_fixedUnscaledTime;
        internal static float maximumDeltaTime = 1f / 3f;
        public static float timeScale
        {
            get => _timeScale;
            set { if (value < 0f) { Debug.LogError("Time.timeScale can't be negative"); return; } _timeScale = value; }
        }
        public static int frameCount => _frameCount;
        public static float realtimeSinceStartup => (float)_realtime;
        public static double realtimeSinceStartupAsDouble => _realtime;

        internal static void Reset()
        {
            _time = _unscaledTime = _realtime = _fixedTime = _fixedUnscaledTime = 0;
            _deltaTime = _unscaledDeltaTime = 0f;
            _frameCount = 0; _timeScale = 1f; fixedDeltaTime = 0.02f; _inFixedStep = false;
        }
    }
}
