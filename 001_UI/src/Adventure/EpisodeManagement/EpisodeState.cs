/*
 * Serializable pair of flags holding an episode's unlock and read status.
 */
using System;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// エピソードの解放・既読状態。
    /// </summary>
    [Serializable]
    public struct EpisodeState
    {
        public bool unlocked;
        public bool read;
    }
}
