/*
 * Runs every registered preview updatable once per frame in ascending order of key. Keys must be
 * unique, since SortedDictionary.Add throws on a duplicate, and a newer instance destroys the
 * previous component in Awake.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UI.Cursor.Preview
{
    public class PutPreviewUpdater : MonoBehaviour
    {
        public static PutPreviewUpdater Instance { get; private set; }
        readonly SortedDictionary<int, IPutPreviewUpdatable> _updatables = new();

        public void AddUpdatable(int order, IPutPreviewUpdatable updatable) => _updatables.Add(order, updatable);
        
        void Awake()
        {
            if (Instance) Destroy(Instance);
            Instance = this;
        }

        public void Update() => UpdatePreviews();

        public void UpdatePreviews()
        {
            foreach (var updatable in _updatables.Values)
                updatable.UpdatePreview();
        }
        
        void OnDestroy() => _updatables.Clear();
    }
}
