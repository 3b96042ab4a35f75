/*
 * Toggles four conveyor connection markers, one per Direction4 value, indexed by that value's
 * integer. All four start hidden in Awake. SetConnection does nothing once destruction has begun
 * or while the scene is not loaded.
 */
using UnityEngine;

namespace Map.MapObjects.Mono.Fam
{
    public class ConveyorConnectionMono : MonoBehaviour
    {
        [EditorExtensions.NamedArray(typeof(Directions.Direction4), new[] { "Invalid", "Num" })]
        [SerializeField] private GameObject[] _connections = new GameObject[4];
        
        private bool _isDestroying;

        private void Awake()
        {
            for (var i = 0; i < _connections.Length; i++) _connections[i].SetActive(false);
        }
        
        private void OnDestroy()
        {
            _isDestroying = true;
        }
        
        public void SetConnection(Directions.Direction4 d, bool enable)
        {
            if (_isDestroying) return;
            // Each Unity null check also catches destroyed objects. An unassigned slot makes the
            // call do nothing.
            if (this && gameObject && gameObject.scene.isLoaded
                && _connections != null
                && _connections[(int)d] && _connections[(int)d].gameObject)
            {
                _connections[(int)d].SetActive(enable);
                return;
            }
        }
    }
}
