/*
 * Supplies an integer priority for a given episode definition.
 */
namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// エピソードの優先度取得IF。
    /// </summary>
    public interface IEpisodePriorityProvider
    {
        int GetPriority(EpisodeDefinition episode);
    }
}
