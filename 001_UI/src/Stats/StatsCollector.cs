/*
 * Keeps a static reference to one scene component, which adds the OnCraftCompleteExecutor to its
 * own GameObject and exposes it. Instance stays unset until CreateInstance is called.
 */
using Items.Craft;
using UnityEngine;

namespace Stats
{
    /// <summary>
    /// Shared context container for stats-producing components.
    /// </summary>
    public class StatsCollector : MonoBehaviour
    {
        public static StatsCollector Instance { get; private set; }
        public void CreateInstance() => Instance = this;

        public OnCraftCompleteExecutor OnCraftCompleteExecutor { get; private set; }

        public OnCraftCompleteExecutor CreateOnCompleteCraftExecutor()
        {
            OnCraftCompleteExecutor = gameObject.AddComponent<OnCraftCompleteExecutor>();
            return OnCraftCompleteExecutor;
        }
    }
}
