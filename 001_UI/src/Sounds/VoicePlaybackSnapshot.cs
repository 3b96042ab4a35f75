/*
 * Immutable value holding a playback session number, a voice ID, a playing flag and seconds, all
 * set once by the constructor and read through get-only properties.
 */
namespace Sounds
{
    /// <summary>
    /// 演出側が保持する再生状態のスナップショット
    /// </summary>
    public readonly struct VoicePlaybackSnapshot
    {
        public long Session { get; }
        public string VoiceId { get; }
        public bool IsPlaying { get; }
        public float Seconds { get; }

        public VoicePlaybackSnapshot(long session, string voiceId, bool isPlaying, float seconds)
        {
            Session = session;
            VoiceId = voiceId;
            IsPlaying = isPlaying;
            Seconds = seconds;
        }
    }
}
