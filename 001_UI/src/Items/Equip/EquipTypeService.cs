/*
 * EquipTypeService resolves item IDs to equip objects. The constructor fills a map from item type
 * to creator, and InitializeAsync asynchronously builds a map from tags to summon catalysts.
 * FetchIEquip passes both maps and the initialized flag to IEquipFetcher. Summon catalysts are
 * found through their first tag, and any other type calls its registered creator. Summon catalyst
 * lookups throw until InitializeAsync has completed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Items.Inventory;
using UI.SelectableWindow.Managers;
using Items.Equip.EditIfEquipsAdd.Equips;
using Items.Equip.EditIfEquipsAdd;
using Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts;

namespace Items.Equip {
    public class EquipTypeService : IDisposable
    {
        #region Fields

        private bool _isInitialized = false;


        private readonly InventoryManager _playerInventory;

        private readonly EachEquipInitializer _eachEquipInitializer;
        private readonly IEquipFetcher _equipFetcher;
        private readonly EquipFactory _equipFactory;
        private readonly TagToCatalystMap _tagToCatalystMap;

        private readonly Map.GridManager _gridManager;
        private readonly InventoryUIManager _inventoryUIManager;

        #endregion

        public EquipTypeService(
            InventoryManager playerInventory,
            Map.GridManager gridManager,
            InventoryUIManager uiManager,
            Func<bool> canUseWandSkill)
		{
            _equipFactory.dict = new();
            _tagToCatalystMap.dict = new ();

            _equipFetcher = new ();
            // The initializer shares the fetcher and keeps the wand-skill predicate, and it owns
            // the wand equip released in Dispose.
            _eachEquipInitializer = new(_equipFetcher, canUseWandSkill);

            _playerInventory = playerInventory;

            _gridManager = gridManager;
            _inventoryUIManager = uiManager;

			// The type map is filled here so ValidateMappings can check it right away. The tag map
			// waits for InitializeAsync.
			_eachEquipInitializer.InitializeEquipFactory(_equipFactory, _tagToCatalystMap, gridManager.ConveyorTransportManager);

            // 初期化時に全てのアイテムタイプが登録されているか確認
            ValidateMappings();
        }

        public async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested(); // 初期化開始前のチェック

            // The flag is set only after the tag-to-catalyst map has finished building. A
            // cancellation or exception leaves it false.
            await UniTask.WhenAll(new List<UniTask>
            {
                _eachEquipInitializer.InitializeTagToCatalystMap
                (
                    _gridManager,
                    _inventoryUIManager,
                    _playerInventory,
                    _tagToCatalystMap
                ),
            });

            _isInitialized = true;
        }

        public IEquip FetchIEquip(string itemID)
        {
            // Before InitializeAsync completes, summon catalyst IDs throw here while other types
            // still resolve.
            return _equipFetcher.FetchIEquip(itemID, _equipFactory, _tagToCatalystMap, _isInitialized);
        }

        private void ValidateMappings()
        {
            // Checks Item.Type values 0 through 3, skipping None. A missing mapping only logs a
            // warning and does not stop construction.
            for (int i = 0; i < 4; i++)
            {
                Item.Type type = (Item.Type)i;
                if (type == Item.Type.None) continue; // Noneはスキップ

                if (!_equipFactory.dict.ContainsKey(type))
                {
                    Debug.LogWarning($"No mapping found for Item.Type: {type}");
                }
            }
        }

        public void Dispose()
        {
            // Releases only the wand equip held by the initializer, if there is one.
            _eachEquipInitializer.wandEquip?.Dispose();
        }
    }

    public class IEquipFetcher
    {
        public IEquipFetcher() { }

        public IEquip FetchIEquip(string itemID,
            EquipFactory equipFactory,
            TagToCatalystMap tagToCatalystMap,
            bool isInitializedMap)
        {
            Item.Type itemType = ItemParamGetter.GetType(itemID);

            // Summon catalysts bypass the type map and are looked up through the tag map.
            if (itemType == Item.Type.SummonCatalyst)
            {
                if (isInitializedMap)
                    return FetchSummonCatalyst(itemID, tagToCatalystMap);
                else
                    throw new NullReferenceException("initialize catalyst map before fetching item");
            }

            // A type with no registered creator yields null instead of throwing.
            if (!equipFactory.dict.TryGetValue(itemType, out var creator))
            {
                return null;
            }

            return creator();
        }

        /// <summary>
        /// Uses only the first tag of the item. If that tag is not of type Fam, this throws
        /// InvalidOperationException.
        /// </summary>
        public SummonCatalystEquip FetchSummonCatalyst(string itemID, TagToCatalystMap tagToCatalystMap)
        {
			var tags = ItemParamGetter.GetTags(itemID);

			Items.Tag.ItemTag itemTag = Items.Tag.TagDB.GetTagByID(tags[0].Item1);
            if (itemTag.GetTagType() == Items.Tag.ItemTag.Type.Fam)
                return tagToCatalystMap.dict[itemTag.GetTagID()];

            throw new InvalidOperationException($"Item {itemID} is not a Summon Catalyst.");
        }
    }
}
