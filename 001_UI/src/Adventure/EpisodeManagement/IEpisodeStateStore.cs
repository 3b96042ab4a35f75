/*
 * Reads and writes each episode's unlocked and read flags, keyed by episode id, through separate
 * getters and setters.
 */
namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// エピソード状態参照・更新用IF。
    /// </summary>
    public interface IEpisodeStateStore
    {
        bool IsUnlocked(EpisodeId episodeId);
        bool IsRead(EpisodeId episodeId);

        void SetUnlocked(EpisodeId episodeId, bool unlocked);
        void SetRead(EpisodeId episodeId, bool read);
    }
}
