/*
 * Two playback priority tiers: portal audio and standard audio.
 */
namespace Sounds
{
    /// <summary>音の再生優先度</summary>
    public enum AudioPlayPriority
    {
        Portal,
        Standard
    }
}
