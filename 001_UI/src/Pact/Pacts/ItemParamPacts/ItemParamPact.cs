/*
 * Defines a pact that applies a list of parameter-modify effects to every Resource item in ItemDB.
 * For each item it first collects the targets of all effects, then applies them, so no effect of
 * this pact sees changes made by another effect of the same pact on that item. If at least one
 * effect was applied, the runtime tag change is announced after the loop.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Items;
using Utility.Localization;
using System;

namespace Pact.Pacts.ItemParamPacts
{
    public class ItemParamPact : PactBase
    {
        /// <summary>
        /// The effects run in list order for each item.
        /// </summary>
        readonly List<ItemParamModifyEffect> _effects;
        /// <summary>
        /// A pact-text key for the bullet line under the shared "ItemStatsPactD" heading.
        /// </summary>
        readonly string _descKey;
        
        public ItemParamPact(List<ItemParamModifyEffect> effects, PactProperty property, string descKey) : base(property)
        {
            _effects = effects;
            _descKey = descKey;
        }
        
        /// <summary>
        /// Wraps one effect in a single-element list, so both constructors share one code path.
        /// </summary>
        public ItemParamPact(ItemParamModifyEffect effect, PactProperty property, string descKey  ) : this(
            new List<ItemParamModifyEffect>{effect}, property, descKey)
        {
        }
        
        /// <summary>
        /// This produces the heading, then " :", a newline, and a "・" bullet followed by the text
        /// for _descKey.
        /// </summary>
        protected override string GenerateDescription() => $"{LocalizedTextGetter.GetPactData("ItemStatsPactD")} :\n" + 
                                                           $"・{LocalizedTextGetter.GetPactData(_descKey)}";
        
        public override UniTask ExecuteEffect()
        {
            // This stays false if no item matched any effect, and then no notification is sent.
            bool applied = false;
            
            foreach (var item in ItemDB.GetAll())
            {
                // Only Resource items are changed; every other item type is skipped.
                if (item.GetItemType() != Item.Type.Resource) continue;

                List<(ItemParamModifyEffect effect, List<int> indices)> plans = new(_effects.Count);
                
                foreach (var effect in _effects)
                {
                    // An effect that finds no targets on this item is left out of the plan.
                    if (!effect.TryCollectTargets(item, out var currentIndices)) continue;
                    
                    plans.Add((effect, new List<int>(currentIndices)));   // Indices は再利用ビューなので独立リストにコピー
                }
                
                // Apply runs only after all targets are collected, so the choice of targets uses
                // the item's state before this pact changed it.
                foreach (var (effect, indices) in plans)
                {
                    effect.Apply(item, indices);
                    applied = true;
                }
            }

            // 全アイテムの Param 更新が終わった後に 1 回だけ通知する
            if (applied) ItemDB.NotifyRuntimeTagParamsChanged();
            
            return UniTask.CompletedTask;
        }
    }
}
