/*
 * Owns an inventory's data store and, for windowed inventories, its index and view synchronizer.
 * The base constructor builds only the name and the InventoryDB. The player constructor chains to
 * it, registers itself as the static player inventory, and syncs against a private token that
 * always matches, so its window is always treated as open. The intermediate constructor syncs
 * against a shared active-window token, so its cells refresh only while that token equals its own.
 */
using System;
using System.Text;
using R3;
using Sounds;
using UI.SelectableWindow;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.ISelectableWindows;
using UnityEngine;

namespace Items.Inventory
{
    public class InventoryManager
    {
        private string _name;
        /// <summary>
        /// Set by the player constructor, so each new player inventory replaces the previous one.
        /// </summary>
        public static InventoryManager  playerInventory;    //NPCにInventory所有の文面を入れた場合、干渉し合う為Playerだけに統一

    private readonly InventoryDB        _db;
    private readonly InventoryWindow _window;
    private readonly InventoryIndex     _index;
    private readonly InventoryViewSynchronizer _sync;
    /// <summary>
    /// Assigned only by the intermediate constructor; other constructors leave it at 0.
    /// </summary>
    private readonly int _cellCount;
    private const string PlayerInventoryName = "PlayerInventory";

    public Guid InventoryToken{ get; private set; }

        //コンストラクタ
        public InventoryManager(
            InventoryWindow window,
            string name = PlayerInventoryName)
            : this(name, Player.ZALRALIAParamLimits.INVENTORY_CELL_COUNT, Player.ZALRALIAParamLimits.INVENTORY_CELL_CAPACITY, true)
        {
            playerInventory = this;

            _window = window;
            _index  = new InventoryIndex(_window, _db);
            InventoryToken = Guid.NewGuid();

            // This property always holds the inventory's own token, so the synchronizer treats the
            // window as permanently open.
            var windowToken = new ReactiveProperty<Guid?>(InventoryToken);
            _sync  = new InventoryViewSynchronizer(
                window.GetCellComponentsList(),    
                _db,
                InventoryToken,
                windowToken);
        }

        /// <summary>
        /// Openupsなど複数UIで使う中間Inventory用。
        /// </summary>
        public InventoryManager(string namePrefix,
                int cellCount,
                int cellCapacity,
                InventoryWindow window,
                ReactiveProperty<Guid?> activeWindowToken)
                : this(namePrefix, cellCount, cellCapacity, false)
        {
            _cellCount = cellCount;
            _window = window;
            _index  = new InventoryIndex(_window, _db);
            InventoryToken = Guid.NewGuid();

            // A null token is logged and leaves the synchronizer unset, so the window is not
            // updated from the DB.
            if(activeWindowToken is null)
            {
                Debug.LogError("activeWindowToken is null");
                return;
            }

            _sync = new InventoryViewSynchronizer(
                window.GetCellComponentsList(),    
                _db,
                InventoryToken,
                activeWindowToken);
        }
		
        public InventoryManager(
            string namePrefix,
            int cellCount,
            int cellCapacity,
            bool isPlaySE)
        {
            // For example, the prefix "Player" gives the name "PlayerItemBox".
            _name = new StringBuilder().Append(namePrefix).Append("ItemBox").ToString();
            UISoundPlayer _ = UISoundPlayer.Instance;
            _db = new InventoryDB(
                cellCount,
                cellCapacity,
                isPlaySE);
        }

        //アイテムの出庫用機能
        public InventoryWithdrawer GetWithdrawer()
        {
            return _db.GetWithdrawer();
        }

        public InventoryDepositor GetDepositor()
        {
            return _db.GetDepositor();
        }

        public InventoryDB GetDB()
        {
            return _db;
        }

        public InventoryWindow GetWindow()
        {
            return _window;
        }

        public InventoryIndex GetIndex()
        {
            return _index;
        }

        public int GetCellCount()
        {
            // Returns 0 for inventories not built by the intermediate constructor.
            return _cellCount;
        }
        
    }
}
