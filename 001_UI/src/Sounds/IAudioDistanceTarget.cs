/*
 * A sound source switched on or off by distance, exposing its priority, direction and grid address
 * for that decision.
 */
using UnityEngine;

namespace Sounds
{
    /// <summary>距離に応じて音の有効無効を切り替える対象</summary>
    public interface IAudioDistanceTarget
    {
        int AudioPriority { get; }

        int AudioDirection { get; }

        Vector2Int GridAddress { get; }

        void SetAudioEnabled(bool enabled);
    }
}
