/*
 * Holds the serialized prefab templates that the stats panel clones: resource row, craft recipe,
 * balance card, craft-count cell and item hover info. Each one is exposed read-only. Nothing here
 * checks them, so a slot left empty in the inspector comes back as null.
 */
using UI.Information.Hover;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.Managers.Craft;
using UnityEngine;

namespace Stats
{
    /// <summary>
    /// Explicit prefab/template references consumed by the Stats panel owner.
    /// </summary>
    public sealed class StatsUITemplateReferences : MonoBehaviour
    {
        [SerializeField] private StatsResourceRowTemplate _resourceRowTemplate;
        [SerializeField] private RecipeUIManager _craftRecipeTemplate;
        [SerializeField] private StatsBalanceCraftCardTemplate _balanceCraftCardTemplate;
        [SerializeField] private ItemViewCellComponents _craftCountCellTemplate;
        [SerializeField] private InfoPrefabController _itemHoverInfoPrefabTemplate;

        public StatsResourceRowTemplate ResourceRowTemplate => _resourceRowTemplate;
        public RecipeUIManager CraftRecipeTemplate => _craftRecipeTemplate;
        public StatsBalanceCraftCardTemplate BalanceCraftCardTemplate => _balanceCraftCardTemplate;
        public ItemViewCellComponents CraftCountCellTemplate => _craftCountCellTemplate;
        public InfoPrefabController ItemHoverInfoPrefabTemplate => _itemHoverInfoPrefabTemplate;
    }
}
