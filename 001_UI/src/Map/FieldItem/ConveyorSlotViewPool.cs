/*
 * Singleton pool of ConveyorSlotView objects: views are created as children of this object,
 * initialized and shown on Get, hidden on Release, and destroyed when the pool drops them.
 */
using UnityEngine;
using UnityEngine.Pool;

namespace Map.FieldItem {
    public class ConveyorSlotViewPool : MonoBehaviour {
        [SerializeField] private ConveyorSlotView _conveyorSlotViewPreviewPrefab;

        /// <summary>
        /// フィールド上のアイテムが同時に登場する数は、スロットベルトコンベアの数 * 9 * (子グリッド数)が上限
        /// ベルトコンベアの上限は121
        /// 9は、1つのスロットベルトコンベアに置ける最大アイテム数
        /// </summary>
        private const int MaxItemOnSingleChildGrid = ConveyorSlotParams.CountAllSlot;
        private const int DefaultPoolSizeDenominator = 50;

        private ObjectPool<ConveyorSlotView> _pool;

        /// <summary>
        /// 9 slots * (20 * 20 child grids) * 121 conveyors = 9 * 48400 = 435600 views at most.
        /// </summary>
        private static int GetMaximumPoolSize() {
            int countChildGrid = 20 * 20;
            int countConveyor = 121;
            int countConveyorOnAllChildGrids = countChildGrid * countConveyor;
            return MaxItemOnSingleChildGrid * countConveyorOnAllChildGrids;
        }

        public static ConveyorSlotViewPool Instance { get; private set; }
        
        private void Awake() {
            // A newer pool replaces the current Instance, so GetObject callers reach the most
            // recently awakened one.
            if (Instance) {
                Destroy(Instance);
            }
            Instance = this;
            
            // Starting capacity is the maximum divided by 50, i.e. 8712. Collection checks are on,
            // so releasing the same view twice throws.
            _pool = new ObjectPool<ConveyorSlotView>(
                OnCreateObject,
                OnGetObject,
                OnReleaseObject,
                OnDestroyObject,
                true,
                GetMaximumPoolSize() / DefaultPoolSizeDenominator,
                GetMaximumPoolSize());
        }

        private void OnDestroy() {
            if (Instance == this) {
                Instance = null;
            }
        }


        public ConveyorSlotView GetObject() => _pool.Get();

        public void ClearFieldItem() {
            // Destroys the hidden views held in the pool; views still out on conveyors are not
            // touched.
            _pool.Clear();
        }
        
        private ConveyorSlotView OnCreateObject() {
            return Instantiate(_conveyorSlotViewPreviewPrefab, transform);
        }

        private void OnGetObject(ConveyorSlotView obj) {
            obj?.Initialize();
            obj?.Show();
        }

        private void OnReleaseObject(ConveyorSlotView obj) => obj?.Hide();

        public void Release(ConveyorSlotView obj) => _pool.Release(obj);

        private void OnDestroyObject(ConveyorSlotView obj) {
            Destroy(obj.gameObject);
        }
    }
}
