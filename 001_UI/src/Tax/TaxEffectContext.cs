/*
 * Holds the managers that tax effects read from. The recipe, fam-parameter and recipe-modifier
 * services are fixed at construction. The six runtime managers stay null until
 * SetRuntimeDependencies is called, so any code that reads them must run after that call.
 */
using Buff;
using Buff.BuffManagerHelpers;
using Items;
using Delivery = Items.Delivery;
using Items.Craft;
using Map.GridManagerHelpers;
using Map.Ownership;
using Items.Orders;
using Pact;
using Fams.ParamModification;

namespace Tax
{
    public sealed class TaxEffectContext
    {
        /// <summary>
        /// The three services passed here are get-only, so they cannot be swapped after the context
        /// is created.
        /// </summary>
        public TaxEffectContext(
            RecipeManagers recipeManagers,
            FamParamsManager famParamsManager,
            RecipeTemporaryModifierService recipeModifiers)
        {
            RecipeManagers = recipeManagers;
            FamParamsManager = famParamsManager;
            RecipeModifiers = recipeModifiers;
        }

        public RecipeManagers RecipeManagers { get; }
        public FamParamsManager FamParamsManager { get; }
        public RecipeTemporaryModifierService RecipeModifiers { get; }
        public Delivery.ResourceTagsRecorder ResourceTagsRecorder { get; private set; }
        public BuffTagsRecorder BuffTagsRecorder { get; private set; }
        public LandPurchaseManager LandPurchaseManager { get; private set; }
        public MapObjectDictionary MapObjectDictionary { get; private set; }
        public OrderManager OrderManager { get; private set; }
        public PactManager PactManager { get; private set; }

        /// <summary>
        /// Overwrites all six runtime managers in one call. Passing null for one clears it, and a
        /// later call replaces the whole set rather than merging with it.
        /// </summary>
        public void SetRuntimeDependencies(
            Delivery.ResourceTagsRecorder resourceTagsRecorder,
            BuffTagsRecorder buffTagsRecorder,
            LandPurchaseManager landPurchaseManager,
            MapObjectDictionary mapObjectDictionary,
            OrderManager orderManager,
            PactManager pactManager)
        {
            ResourceTagsRecorder = resourceTagsRecorder;
            BuffTagsRecorder = buffTagsRecorder;
            LandPurchaseManager = landPurchaseManager;
            MapObjectDictionary = mapObjectDictionary;
            OrderManager = orderManager;
            PactManager = pactManager;
        }
    }
}
