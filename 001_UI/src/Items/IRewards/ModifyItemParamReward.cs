/*
 * A reward that changes item parameters of Resource items in ItemDB. On each grant it walks all
 * items, keeps those in the target list (or every item when that list is null) that are of
 * Resource type, and for each such item collects every effect's target range before applying any
 * of them. The grant always returns Empty.
 */
using System.Collections.Generic;
using Items.ValueCountSettings;
using UnityEngine;

namespace Items.IRewards
{
    public class ModifyItemParamReward : RewardBase
    {
        private readonly List<ItemParamModifyEffect> _effects;
        /// <summary>
        /// Null means the reward applies to every Resource item.
        /// </summary>
        private readonly List<string>                _targetItems;
        private readonly string _thumbnailID;

        //特定のアイテムの模範のSOへの影響を持つクラス

        public ModifyItemParamReward(string description, string thumbnailID, ItemParamModifyEffect effect,List<string> targetItems) :
            this(description, thumbnailID, new List<ItemParamModifyEffect>{effect},targetItems)
        {
        }

        public ModifyItemParamReward(string description, string thumbnailID, List<ItemParamModifyEffect> effects,List<string> targetItems=null) : base(description)
        {
            _thumbnailID = thumbnailID;
            _effects = effects;
            _targetItems = targetItems;
        }

        public override RewardGrantResult GrantReward()
        {
            var allItems = ItemDB.GetAll();

            foreach (var item in allItems)
            {
                // A null target list matches all items; otherwise an item matches by ID
                // membership.
                if (_targetItems == null || _targetItems.Contains(item.itemID))
                {
                    if (item.GetItemType() == Item.Type.Resource)
                    {
                        // Every effect's range is collected before any effect runs, so each effect
                        // picks its targets from the item as it stood before this grant changed
                        // it.
                        var effectsApplied = new List<(ItemParamModifyEffect effect, List<int> range)>(_effects.Count);

                        //エフェクトはSO自身に書き込む為複数回判定が走ると2回適応が起こる

                        foreach (var effect in _effects)
                        {
                            if (effect.TryCollectTargets(item, out var range))
                            {
                                // 実体に反映が通らない場合は上書きに使わないようにする
                                effectsApplied.Add((effect, new List<int>(range)));
                            }
                        }

                        // Only effects whose collection succeeded are applied, in their original
                        // list order.
                        foreach (var (effect, range) in effectsApplied)
                        {
                            effect.Apply(item, range);
                        }

                    }
                }
            }

            return RewardGrantResult.Empty;
        }

        public override IReward Clone() =>
            new ModifyItemParamReward(Description,_thumbnailID, _effects,_targetItems);

        public override string GetRewardID()=> _thumbnailID;
        
        public override Sprite GetRewardSprite() =>
            ItemParamGetter.GetSprite(_targetItems != null && _targetItems.Count > 0 ? _targetItems[0] : _thumbnailID);
    }
}
