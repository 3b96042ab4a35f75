/*
 * Maps pact ID strings to delegates that build PactBase objects from a PactEffectFactoryContext,
 * which supplies the managers, recorders and config each pact needs. CreateDefault fills the table
 * through grouped Register helpers, but no factory runs until TryCreate asks for an ID. TryCreate
 * first asks the context for an already created pact and only then runs the factory, recording the
 * new result in the context. Every factory builds its PactProperty through CreateMasterProperty,
 * so an ID missing from the master repository throws when the pact is built. The two replacement
 * pacts get their inner pact through the same TryGetCreatedPact and TrackCreatedPact calls that
 * TryCreate uses.
 */
using System;
using System.Collections.Generic;
using Pact;
using Pact.MasterData;
using Pact.Pacts.GetItemPacts;
using Pact.Pacts.RecipeParamPacts;
using AddGemHarvestPact = Pact.Pacts.HarvestBonusPacts.AddGemHarvestPact;
using AddRecipePact = Pact.Pacts.AddRecipePacts.AddRecipePact;
using AllFamSpeedByNoFam = Pact.Pacts.FamParamPacts.AllFamSpeedByNoFam;
using AllGoblinPact = Pact.Pacts.GetItemPacts.AllGoblinPact;
using AllSlimePact = Pact.Pacts.AllFamPact.AllSlimePact;
using AllWorkerToParamPact = Pact.Pacts.AllFamPact.AllWorkerToParamPact;
using BuffAllCritByTimePact = Pact.Pacts.GetBuffPacts.BuffAllCritByTimePact;
using BuffGemSpeedPact = Pact.Pacts.BuffGemPacts.BuffGemSpeedPact;
using BuyFamsPact = Pact.Pacts.GetItemPacts.BuyFamsPact;
using CashByLandCrimePact = Pact.Pacts.LandPacts.CashByLandCrimePact;
using ConveyorSpeedByFixedCostPact = Pact.Pacts.FamParamPacts.ConveyorSpeedByFixedCostPact;
using ConveyorSpeedByResourceCostPact = Pact.Pacts.FamParamPacts.ConveyorSpeedByResourceCostPact;
using ConvertOnRAllFuelPact = Pact.Pacts.GetBuffPacts.ConvertOnRAllFuelPact;
using CrafterItemStatsByTime = Pact.Pacts.RecipeParamPacts.CrafterItemStatsByTime;
using CrafterRecipeMoreWood = Pact.Pacts.RecipeParamPacts.CrafterRecipeMoreWood;
using CrafterRecipeWaterWood = Pact.Pacts.RecipeParamPacts.CrafterRecipeWaterWood;
using CritDropBySpeedPact = Pact.Pacts.HarvestBonusPacts.CritDropBySpeedPact;
using DonationPact = Pact.Pacts.AllFamPact.DonationPact;
using FakeStampPact = Pact.Pacts.AddRecipePacts.FakeStampPact;
using FasterOrderPact = Pact.Pacts.GetBuffPacts.FasterOrderPact;
using FixFasterOrderPact = Pact.Pacts.ReplaceFreeRollPacts.ReplaceAlwaysPact;
using FixSellFamsPact = Pact.Pacts.ReplaceFreeRollPacts.FixSellFamsPact;
using GetBuffCashByLandTime = Pact.Pacts.GetBuffPacts.GetBuffCashByLandTime;
using GetBuffPact = Pact.Pacts.GetBuffPacts.GetBuffPact;
using GetFactoryFamsPact = Pact.Pacts.GetItemPacts.GetFactoryFamsPact;
using GetItemPact = Pact.Pacts.GetItemPacts.GetItemPact;
using GetSmelterByConveyorSpeedPact = Pact.Pacts.AllFamPact.GetSmelterByConveyorSpeedPact;
using ItemParamModifyEffect = Items.ItemParamModifyEffect;
using ItemParamPact = Pact.Pacts.ItemParamPacts.ItemParamPact;
using MultiTag4Pact = Pact.Pacts.ItemParamPacts.ParameterizedItemParamPact;
using OnDeliveryPatronResourcesPact = Pact.Pacts.GetBuffPacts.OnDeliveryPatronResourcesPact;
using RelicRepaymentTag4Pact = Pact.Pacts.GetBuffPacts.RelicRepaymentTag4Pact;
using SellFamsPact = Pact.Pacts.AllFamPact.SellFamsPact;
using SetAllPriceTag4Pact = Pact.Pacts.LandPacts.SetAllPriceTag4Pact;
using SetTagCountItemParamOperation = Pact.Pacts.ItemParamPacts.SetTagCountItemParamOperation;
using SkipChoosePact = Pact.Pacts.SkipChoosePact;
using SmelterCraftCountByTag = Pact.Pacts.RecipeParamPacts.SmelterCraftCountByTag;
using SmelterModifySubRecipes = Pact.Pacts.RecipeParamPacts.SmelterModifySubRecipes;
using SmelterRecipeCountByIngredient = Pact.Pacts.RecipeParamPacts.SmelterRecipeCountByIngredient;
using SmelterRecipeSpeedByIngredient = Pact.Pacts.RecipeParamPacts.SmelterRecipeSpeedByIngredient;
using SmugglingPact = Pact.Pacts.GetBuffPacts.SmugglingPact;
using SpeedByCritPact = Pact.Pacts.HarvestBonusPacts.SpeedByCritPact;
using TransporterParamMultiplyPact = Pact.Pacts.FamParamPacts.TransporterParamMultiplyPact;
using TransporterSpeedByPricePact = Pact.Pacts.LandPacts.TransporterSpeedByPricePact;
using WandSkillDestroyGetChemicalPact = Pact.Pacts.WandPacts.WandSkillDestroyGetChemicalPact;
using WandSkillDestroyGetFuelPact = Pact.Pacts.WandPacts.WandSkillDestroyGetFuelPact;
using WandSkillDestroyGetRelicRepaymentTag4 = Pact.Pacts.WandPacts.WandSkillDestroyGetRelicRepaymentTag4;
using WandSkillHarvestableReplacePact = Pact.Pacts.WandPacts.WandSkillHarvestableReplacePactBase;
using WandSkillRandomGem = Pact.Pacts.WandPacts.WandSkillRandomGem;
using WandSkillRandomRock = Pact.Pacts.WandPacts.WandSkillRandomRock;
using WingPenPact = Pact.Pacts.LandPacts.WingPenPact;
using WorkerIncomePact = Pact.Pacts.GetBuffPacts.WorkerIncomePact;
using WandDestroyGetSmelter = Pact.Pacts.WandPacts.WandDestroyGetSmelter;

namespace Pact.PactPoolHelpers
{
    /// <summary>
    /// Creates PactBase instances from simple factory data.
    /// </summary>
    public sealed class PactEffectFactoryRegistry
    {
        /// <summary>
        /// Grant counts used as the addCount of their GetBuffPact registrations below; for example,
        /// RelicCritCashPact is built with addCount 2 from RelicCritCashPactGrantCount.
        /// </summary>
        public const int MonitoringPactGrantCount = 1;
        public const int HDAStampPactGrantCount = 1;
        public const int RelicCritCashPactGrantCount = 2;
        public const int OnPurchaseTag6PactGrantCount = 3;
        /// <summary>
        /// Common cost ID that CreateWandCostDefinition gives every WandSkillCostDefinition;
        /// WandRandomGem also uses it as its unique cost tag, so both of its tags are the same.
        /// </summary>
        private const string WandCommonCostID = "Magic";
        /// <summary>
        /// Initial cost per tag for every wand pact except WandReplaceCoinTree, which uses
        /// WandCoinTreeInitialCost (10000) instead.
        /// </summary>
        private const int WandInitialCost = 100;
        private const int WandCoinTreeInitialCost = 10000;
        /// <summary>
        /// Passed as paidUseMultiplier: 1 for the fuel, chemical and relic repayment destroy pacts,
        /// and 3 for the replace, random and WandDestroyGetSmelter pacts.
        /// </summary>
        private const int WandFixedRewardCostMultiplier = 1;
        private const int WandConversionCostMultiplier = 3;

        /// <summary>
        /// Filled only through Register and never cleared, so it holds every ID that CreateDefault
        /// added for the life of the registry.
        /// </summary>
        private readonly Dictionary<string, Func<PactEffectFactoryContext, PactBase>> _factories =
            new Dictionary<string, Func<PactEffectFactoryContext, PactBase>>();

        /// <summary>
        /// Only stores delegates, so master data and context dependencies are not touched here. The
        /// groups register distinct IDs, so their order has no effect today; because Register
        /// overwrites, a later group that reused an ID would replace the earlier entry.
        /// </summary>
        public static PactEffectFactoryRegistry CreateDefault()
        {
            PactEffectFactoryRegistry registry = new PactEffectFactoryRegistry();
            registry.RegisterGetItemPacts();
            registry.RegisterAddRecipePacts();
            registry.RegisterGetBuffPacts();
            registry.RegisterLandPacts();
            registry.RegisterItemParamPacts();
            registry.RegisterRecipeParamPacts();
            registry.RegisterHarvestBonusPacts();
            registry.RegisterAllFamPacts();
            registry.RegisterDirectBuffPacts();
            registry.RegisterDirectGetItemPacts();
            registry.RegisterDirectFamParamPacts();
            registry.RegisterSpecialAddRecipePacts();
            registry.RegisterReplaceAlwaysPacts();
            registry.RegisterWandSkillPacts();
            registry.RegisterSkipChoosePact();
            return registry;
        }

        /// <summary>
        /// An ID the context already reports returns true with that pact and runs no factory. An ID
        /// with no factory returns false with a null pact. Otherwise the factory runs and the
        /// result is recorded. Exceptions from a factory, such as a missing master property,
        /// propagate instead of turning into false.
        /// </summary>
        public bool TryCreate(string pactID, PactEffectFactoryContext context, out PactBase pact)
        {
            if (context.TryGetCreatedPact(pactID, out pact))
            {
                return true;
            }

            if (!_factories.TryGetValue(pactID, out Func<PactEffectFactoryContext, PactBase> factory))
            {
                pact = null;
                return false;
            }

            // The lambda parameter named _ in every factory is this context, which is read for
            // dependencies and not discarded; tracking the result lets later TryGetCreatedPact
            // calls on this context find it.
            pact = factory(context);
            context.TrackCreatedPact(pact);
            // A factory that returned null still reaches TrackCreatedPact, but the caller sees
            // false.
            return pact != null;
        }

        /// <summary>
        /// Uses the indexer, so registering an ID a second time replaces its factory instead of
        /// throwing as Add would.
        /// </summary>
        private void Register(string pactID, Func<PactEffectFactoryContext, PactBase> factory)
        {
            _factories[pactID] = factory;
        }

        /// <summary>
        /// Each entry pairs a pact ID with a Summon item ID; the offset is the default 1 except for
        /// GetFam4 (5), GetFam10 (20) and GetFam11 (10).
        /// </summary>
        private void RegisterGetItemPacts()
        {
            RegisterGetItemPact("GetFam2", "Summon-Worker");
            RegisterGetItemPact("GetFam4", "Summon-Transporter", 5);
            RegisterGetItemPact("GetFam6", "Summon-Smelter");
            RegisterGetItemPact("GetFam7", "Summon-Summoner");
            RegisterGetItemPact("GetFam8", "Summon-Crafter");
            RegisterGetItemPact("GetFam10", "Summon-Conveyor", 20);
            RegisterGetItemPact("GetFam11", "Summon-Conveyor2", 10);
        }

        /// <summary>
        /// Each call captures its own pactID, itemID and initialOffset in the lambda, and pactID
        /// also serves as the master key when the pact is built.
        /// </summary>
        private void RegisterGetItemPact(string pactID, string itemID, int initialOffset = 1)
        {
            Register(pactID, _ =>
                new GetItemPact(CreateMasterProperty(_, pactID), itemID, initialOffset));
        }

        /// <summary>
        /// Most recipe IDs are the pact ID without the AddRecipePact prefix, but TopBuffGemPact
        /// maps to RoyalStraightFlush, so the recipe ID cannot be derived from the pact ID.
        /// </summary>
        private void RegisterAddRecipePacts()
        {
            RegisterAddRecipePact("AddRecipePactFreeChemical", "FreeChemical");
            RegisterAddRecipePact("AddRecipePactPickaxe", "Pickaxe");
            RegisterAddRecipePact("AddRecipePactSoda", "Soda");
            RegisterAddRecipePact("AddRecipePactCoin", "Coin");
            RegisterAddRecipePact("AddRecipePactNitro", "Nitro");
            RegisterAddRecipePact("AddRecipePactAdamantite", "Adamantite");
            RegisterAddRecipePact("AddRecipePactMythril", "Mythril");
            RegisterAddRecipePact("AddRecipePactOrichalcum", "Orichalcum");
            RegisterAddRecipePact("AddRecipePactSulfur", "Sulfur");
            RegisterAddRecipePact("AddRecipePactIronOre", "IronOre");
            RegisterAddRecipePact("AddRecipePactWorker", "Worker");
            RegisterAddRecipePact("AddRecipePactTransporter", "Transporter");
            RegisterAddRecipePact("AddRecipePactSmelter", "Smelter");
            RegisterAddRecipePact("AddRecipePactCrafter", "Crafter");
            RegisterAddRecipePact("AddRecipePactSummonerSpeed", "SummonerSpeed");
            RegisterAddRecipePact("AddRecipePactMagicToCash", "MagicToCash");
            RegisterAddRecipePact("TopBuffGemPact", "RoyalStraightFlush");
        }

        private void RegisterAddRecipePact(string pactID, string recipeID)
        {
            Register(pactID, _ => new AddRecipePact(CreateMasterProperty(_, pactID), recipeID));
        }

        /// <summary>
        /// Most entries are plain GetBuffPact instances built from a tag and a count;
        /// WorkerIncomePact and OnDeliveryPatronResourcesPact have their own types and need more
        /// context dependencies, so they are registered directly.
        /// </summary>
        private void RegisterGetBuffPacts()
        {
            RegisterGetBuffPact("MonitoringPact", "Monitoring", MonitoringPactGrantCount);
            RegisterGetBuffPact("HDAStampPact", "HDAStamp", HDAStampPactGrantCount);
            RegisterGetBuffPact("RelicTag2X10Pact", "RelicTag2X10", 3);
            RegisterGetBuffPact("OnPurchaseTag1Pact", "OnPurchaseTag1", 1);
            RegisterGetBuffPact("OnPurchaseTag6Pact", "OnPurchaseTag6", OnPurchaseTag6PactGrantCount);
            RegisterGetBuffPact("RelicLyePact", "RelicLye", 1);
            RegisterGetBuffPact("RelicTag6X10Pact", "RelicTag6X10", 3);
            RegisterGetBuffPact("RelicOrderTag6Pact", "RelicOrderTag6", 1);
            RegisterGetBuffPact("BuffFreeLandPact", "FreeLand", 3);
            RegisterGetBuffPact("RelicCritCashPact", "RelicCritCash", RelicCritCashPactGrantCount);
            RegisterGetBuffPact("GetReduceSkillCost", "ReduceSkillCost", 3);
            Register("WorkerIncomePact", _ => new WorkerIncomePact(_.BuffTagsRecorder, _.RecentMinedItemCountProvider, CreateMasterProperty(_, "WorkerIncomePact")));
            RegisterGetBuffPact("BuffGemMagicPact", "BuffGemMagic", 1);
            // The null-conditional passes null as the sale count provider when the context has no
            // MainDepositor, instead of throwing here.
            Register("OnDeliveryPatronResourcesPact", _ => new OnDeliveryPatronResourcesPact(_.BuffTagsRecorder, _.Config.Patrons, _.MainDepositor?.RecentCashItemSaleCountProvider, CreateMasterProperty(_, "OnDeliveryPatronResourcesPact")));
        }

        /// <summary>
        /// Example: the BuffFreeLandPact entry builds GetBuffPact("FreeLand", 3,
        /// context.BuffTagsRecorder, property), with the property read from master data under
        /// BuffFreeLandPact.
        /// </summary>
        private void RegisterGetBuffPact(string pactID, string tagID, int addCount)
        {
            Register(pactID, _ =>
                new GetBuffPact(tagID, addCount, _.BuffTagsRecorder, CreateMasterProperty(_, pactID)));
        }

        /// <summary>
        /// Every land pact takes the context's LandPurchaseManager; WingPenPact also needs the map
        /// object dictionary and the grid streaming loader.
        /// </summary>
        private void RegisterLandPacts()
        {
            Register("WingPenPact", _ => new WingPenPact(
                CreateMasterProperty(_, "WingPenPact"),
                _.MapObjectDictionary,
                _.LandPurchaseManager,
                _.GridStreamingLoader
            ));
            Register("SetAllPriceTag4", _ => new SetAllPriceTag4Pact(CreateMasterProperty(_, "SetAllPriceTag4"), _.LandPurchaseManager));
            Register("TransporterSpeedByPrice", _ => new TransporterSpeedByPricePact(CreateMasterProperty(_, "TransporterSpeedByPrice"), _.LandPurchaseManager));
            Register("CashByLandCrime", _ => new CashByLandCrimePact(CreateMasterProperty(_, "CashByLandCrime"), _.LandPurchaseManager, _.BuffTagsRecorder));
        }

        /// <summary>
        /// Most entries call named factory methods on ParameterizedItemParamPact, imported under
        /// the alias MultiTag4Pact; NoneToFuel instead builds its effect inline.
        /// </summary>
        private void RegisterItemParamPacts()
        {
            Register("AddTag2", _ => MultiTag4Pact.CreateAddTag2(CreateMasterProperty(_, "AddTag2")));
            Register("MultiTag4", _ => MultiTag4Pact.CreateMultiTag4(CreateMasterProperty(_, "MultiTag4")));
            // The effect pairs a search for kind "None" whose count equals 0 with an operation
            // that sets the Fuel tag count to 1; "NoneToFuelD" is passed as the last constructor
            // argument.
            Register("NoneToFuel", _ => new ItemParamPact(
                new ItemParamModifyEffect(
                    new Pact.Pacts.ItemParamPacts.SearchByKindAndCount("None", 0, Utility.ZALRALIAApp.ComparisonType.Equal),
                    new SetTagCountItemParamOperation("Fuel", 1)),
                CreateMasterProperty(_, "NoneToFuel"),
                "NoneToFuelD"));
            Register("AddTag568", _ => MultiTag4Pact.CreateAddTag568(CreateMasterProperty(_, "AddTag568")));
            Register("AddTagAll", _ => MultiTag4Pact.CreateAddTagAll(CreateMasterProperty(_, "AddTagAll")));
            Register("AddTag1", _ => MultiTag4Pact.CreateAddTag1(CreateMasterProperty(_, "AddTag1")));
        }

        /// <summary>
        /// SummonerRecipeMoreBuff has the Summoner crafter kind fixed here. BuffGemSpeedPact is the
        /// only entry in this group that needs the gem tracker and the fam params manager.
        /// </summary>
        private void RegisterRecipeParamPacts()
        {
            Register("AllRecipeMoreIngredient", _ => new AllRecipeMoreIngredient(CreateMasterProperty(_, "AllRecipeMoreIngredient")));
            Register("AllRecipeMoreTime", _ => new AllRecipeMoreTime(CreateMasterProperty(_, "AllRecipeMoreTime"), _.BuffTagsRecorder));
            Register("CrafterItemStatsByTime", _ => new CrafterItemStatsByTime(CreateMasterProperty(_, "CrafterItemStatsByTime")));
            Register("CrafterRecipeMoreWood", _ => new CrafterRecipeMoreWood(CreateMasterProperty(_, "CrafterRecipeMoreWood")));
            Register("CrafterRecipeWaterWood", _ => new CrafterRecipeWaterWood(CreateMasterProperty(_, "CrafterRecipeWaterWood"), _.BuffTagsRecorder));
            Register("SmelterCraftCountByTag", _ => new SmelterCraftCountByTag(CreateMasterProperty(_, "SmelterCraftCountByTag")));
            Register("SmelterRecipeCountByIngredient", _ => new SmelterRecipeCountByIngredient(CreateMasterProperty(_, "SmelterRecipeCountByIngredient")));
            Register("SmelterRecipeSpeedByIngredient", _ => new SmelterRecipeSpeedByIngredient(CreateMasterProperty(_, "SmelterRecipeSpeedByIngredient")));
            Register("BuffGemSpeedPact", _ => new BuffGemSpeedPact(CreateMasterProperty(_, "BuffGemSpeedPact"), _.BuffGemTracker, _.FamParamsManager));
            Register("SummonerRecipeMoreBuff", _ => new SummonerRecipeMoreBuff(CreateMasterProperty(_, "SummonerRecipeMoreBuff"), Items.Craft.CrafterKind.Summoner));
            Register("SmelterModifySubRecipes", _ => new SmelterModifySubRecipes(CreateMasterProperty(_, "SmelterModifySubRecipes")));
        }

        /// <summary>
        /// Each harvest bonus pact receives the context's map object dictionary along with its
        /// master property.
        /// </summary>
        private void RegisterHarvestBonusPacts()
        {
            Register("AddGemHarvest", _ => new AddGemHarvestPact(_.MapObjectDictionary, CreateMasterProperty(_, "AddGemHarvest")));
            Register("CritDropBySpeed", _ => new CritDropBySpeedPact(_.MapObjectDictionary, CreateMasterProperty(_, "CritDropBySpeed")));
            Register("SpeedByCrit", _ => new SpeedByCritPact(_.MapObjectDictionary, CreateMasterProperty(_, "SpeedByCrit")));
        }

        private void RegisterAllFamPacts()
        {
            Register("AllGoblin", _ => new AllGoblinPact(CreateMasterProperty(_, "AllGoblin")));
            Register("AllSlime", _ => new AllSlimePact(_.BuffTagsRecorder, CreateMasterProperty(_, "AllSlime")));
            Register("DonationPact", _ => new DonationPact(_.BuffTagsRecorder, CreateMasterProperty(_, "DonationPact")));
            Register("GetSmelterByConveyorSpeed", _ => new GetSmelterByConveyorSpeedPact(CreateMasterProperty(_, "GetSmelterByConveyorSpeed")));
            // This is the same ID that FixSellFams wraps, so a pact created here and the one
            // FixSellFams wraps come through the same context lookup.
            Register("SellFams", _ => new SellFamsPact(_.BuffTagsRecorder, CreateMasterProperty(_, "SellFams")));
            Register("AllWorkerToParamPact", _ => new AllWorkerToParamPact(CreateMasterProperty(_, "AllWorkerToParamPact")));
        }

        private void RegisterDirectBuffPacts()
        {
            Register("ConvertOnRAllFuel", _ => new ConvertOnRAllFuelPact(_.BuffTagsRecorder, CreateMasterProperty(_, "ConvertOnRAllFuel")));
            Register("AllCritByTime", _ => new BuffAllCritByTimePact(_.BuffTagsRecorder, CreateMasterProperty(_, "AllCritByTime")));
            Register("CashByLandTime", _ => new GetBuffCashByLandTime(_.BuffTagsRecorder, _.LandPurchaseManager, CreateMasterProperty(_, "CashByLandTime")));
            Register("RelicRepaymentTag4Pact", _ => new RelicRepaymentTag4Pact(_.BuffTagsRecorder, CreateMasterProperty(_, "RelicRepaymentTag4Pact")));
            Register("Smuggling", _ => new SmugglingPact(_.BuffTagsRecorder, _.LandPurchaseManager, CreateMasterProperty(_, "Smuggling")));
            // FixFasterOrderPact also wraps this ID, through GetOrCreateCachedPact.
            Register("FasterOrderPact", _ => new FasterOrderPact(_.BuffTagsRecorder, CreateMasterProperty(_, "FasterOrderPact")));
        }

        private void RegisterDirectGetItemPacts()
        {
            Register("BuyFams", _ => new BuyFamsPact(_.Config.Patrons, _.BuffTagsRecorder, CreateMasterProperty(_, "BuyFams")));
            Register("GetFactoryFamsPact", _ => new GetFactoryFamsPact(CreateMasterProperty(_, "GetFactoryFamsPact")));
        }

        private void RegisterDirectFamParamPacts()
        {
            Register("ConveyorSpeedByResourceCostPact", _ => new ConveyorSpeedByResourceCostPact(CreateMasterProperty(_, "ConveyorSpeedByResourceCostPact"), _.FamParamsManager, _.ResourcesTagsRecorder, _.BuffTagsRecorder));
            Register("ConveyorSpeedByFixedCostPact", _ => new ConveyorSpeedByFixedCostPact(CreateMasterProperty(_, "ConveyorSpeedByFixedCostPact"), _.FamParamsManager, _.MapObjectDictionary, _.BuffTagsRecorder));
            Register("AllFamSpeedByNoFam", _ => new AllFamSpeedByNoFam(_.BuffTagsRecorder, CreateMasterProperty(_, "AllFamSpeedByNoFam")));
            Register("TransporterParamMultiplyPact", _ => new TransporterParamMultiplyPact(CreateMasterProperty(_, "TransporterParamMultiplyPact")));
        }

        private void RegisterSpecialAddRecipePacts()
        {
            Register("FakeStamp", _ => new FakeStampPact(_.BuffTagsRecorder, CreateMasterProperty(_, "FakeStamp")));
        }

        /// <summary>
        /// Each wrapper takes its inner pact from GetOrCreateCachedPact: if the context already has
        /// a pact for the inner ID, that instance is wrapped; otherwise a new one is built and
        /// recorded for later requests. The inline inner factories repeat the constructor calls
        /// registered under SellFams and FasterOrderPact.
        /// </summary>
        private void RegisterReplaceAlwaysPacts()
        {
            Register("FixSellFams", _ => new FixSellFamsPact(
                GetOrCreateCachedPact(_, "SellFams", ctx => new SellFamsPact(ctx.BuffTagsRecorder, CreateMasterProperty(ctx, "SellFams"))),
                _.MainPactPool,
                CreateMasterProperty(_, "FixSellFams")));
            // FixFasterOrderPact is an alias for ReplaceAlwaysPact, not a separate class.
            Register("FixFasterOrderPact", _ => new FixFasterOrderPact(
                GetOrCreateCachedPact(_, "FasterOrderPact", ctx => new FasterOrderPact(ctx.BuffTagsRecorder, CreateMasterProperty(ctx, "FasterOrderPact"))),
                _.MainPactPool,
                CreateMasterProperty(_, "FixFasterOrderPact")));
        }

        private void RegisterSkipChoosePact()
        {
            Register("SkipChoosePact", _ => new SkipChoosePact(CreateMasterProperty(_, "SkipChoosePact")));
        }

        /// <summary>
        /// Follows the same lookup, build and track steps as TryCreate, but uses a factory supplied
        /// by the caller instead of the table, and returns a null result as it is instead of
        /// reporting failure. It is static because it reads no registry state.
        /// </summary>
        private static PactBase GetOrCreateCachedPact(PactEffectFactoryContext context, string pactID, Func<PactEffectFactoryContext, PactBase> factory)
        {
            if (context.TryGetCreatedPact(pactID, out PactBase pact))
            {
                return pact;
            }

            pact = factory(context);
            context.TrackCreatedPact(pact);
            return pact;
        }

        /// <summary>
        /// Every wand pact receives the context's WandSkillExecutor and a cost definition.
        /// WandReplaceCoinTree is registered directly because it uses the Construction tag with an
        /// initial cost of 10000 instead of the helper's 100.
        /// </summary>
        private void RegisterWandSkillPacts()
        {
            Register("WandReplaceCoinTree", _ =>
                new WandSkillHarvestableReplacePact("CoinTree", Harvestable.HarvestableType.CoinTree, CreateWandCostDefinition("Construction", WandCoinTreeInitialCost, WandConversionCostMultiplier), _.WandSkillExecutor, CreateMasterProperty(_, "WandReplaceCoinTree")));
            // Each entry gives the prefab address, the harvestable type to replace and a unique
            // cost tag; the helper adds cost 100 and multiplier 3.
            RegisterWandHarvestableReplacePact("WandReplaceJade", "JadeRock", Harvestable.HarvestableType.JadeRock, "Construction");
            RegisterWandHarvestableReplacePact("WandReplaceAmethyst", "AmethystRock", Harvestable.HarvestableType.AmethystRock, "Luxury");
            RegisterWandHarvestableReplacePact("WandReplaceCobalt", "CobaltRock", Harvestable.HarvestableType.CobaltRock, "Chemical");
            RegisterWandHarvestableReplacePact("WandReplaceRuby", "RubyRock", Harvestable.HarvestableType.RubyRock, "Fuel");
            // The fuel and chemical destroy pacts also take ResourcesTagsRecorder and use
            // multiplier 1, unlike the conversion-style pacts.
            Register("WandDestroyGetFuel", _ =>
                new WandSkillDestroyGetFuelPact(_.ResourcesTagsRecorder, CreateWandCostDefinition("Fuel", WandInitialCost, WandFixedRewardCostMultiplier), _.WandSkillExecutor, CreateMasterProperty(_, "WandDestroyGetFuel")));
            Register("WandDestroyGetChemical", _ =>
                new WandSkillDestroyGetChemicalPact(_.ResourcesTagsRecorder, CreateWandCostDefinition("Chemical", WandInitialCost, WandFixedRewardCostMultiplier), _.WandSkillExecutor, CreateMasterProperty(_, "WandDestroyGetChemical")));
            Register("WandRandomRock", _ =>
                new WandSkillRandomRock(CreateWandCostDefinition("Construction", WandInitialCost, WandConversionCostMultiplier), _.WandSkillExecutor, CreateMasterProperty(_, "WandRandomRock")));
            Register("WandRandomGem", _ =>
                new WandSkillRandomGem(CreateWandCostDefinition(WandCommonCostID, WandInitialCost, WandConversionCostMultiplier), _.WandSkillExecutor, CreateMasterProperty(_, "WandRandomGem")));
            Register("WandDestroyGetSmelter", _ =>
                new WandDestroyGetSmelter(CreateWandCostDefinition("Chemical", WandInitialCost, WandConversionCostMultiplier), _.WandSkillExecutor, CreateMasterProperty(_, "WandDestroyGetSmelter")));
            Register("WandDestroyRelicRepaymentTag4", _ =>
                new WandSkillDestroyGetRelicRepaymentTag4(_.BuffTagsRecorder, CreateWandCostDefinition("Luxury", WandInitialCost, WandFixedRewardCostMultiplier), _.WandSkillExecutor, CreateMasterProperty(_, "WandDestroyRelicRepaymentTag4")));
        }

        /// <summary>
        /// Identical to the WandReplaceCoinTree registration except for the fixed WandInitialCost
        /// and WandConversionCostMultiplier, so entries added here differ only in prefab, type and
        /// tag.
        /// </summary>
        private void RegisterWandHarvestableReplacePact(string pactID, string prefabAddress, Harvestable.HarvestableType typeToReplace, string tagIDCostUnique)
        {
            Register(pactID, _ =>
                new WandSkillHarvestableReplacePact(prefabAddress, typeToReplace, CreateWandCostDefinition(tagIDCostUnique, WandInitialCost, WandConversionCostMultiplier), _.WandSkillExecutor, CreateMasterProperty(_, pactID)));
        }

        /// <summary>
        /// Argument order is unique tag, common tag, initial cost per tag, multiplier; for example,
        /// ("Fuel", 100, 1) becomes new WandSkillCostDefinition("Fuel", "Magic", 100, 1).
        /// </summary>
        private static Pact.Pacts.WandPacts.WandSkillCostDefinition CreateWandCostDefinition(string uniqueCostTagID, int initialCostPerTag, int paidUseMultiplier)
        {
            return new Pact.Pacts.WandPacts.WandSkillCostDefinition(uniqueCostTagID, WandCommonCostID, initialCostPerTag, paidUseMultiplier);
        }

        /// <summary>
        /// Runs when a factory runs, not at registration. It throws InvalidOperationException
        /// naming the ID if the config has no master repository or the repository lacks the ID, and
        /// definition is read only after that check.
        /// </summary>
        private static PactProperty CreateMasterProperty(PactEffectFactoryContext context, string pactID)
        {
            PactPropertyDefinition definition = null;
            if (context.Config.MasterRepository == null || !context.Config.MasterRepository.TryGetProperty(pactID, out definition))
            {
                throw new InvalidOperationException("PactProperty is not found for factory PactID: " + pactID);
            }

            // The constructor receives the definition's values. ApplyMasterValues then passes them
            // again together with FlavourKey, which the constructor does not take. PactID comes
            // from the definition, not from the argument.
            PactProperty property = new PactProperty(definition.NameKey, definition.Reusable, definition.Patron, definition.SpriteAddress, definition.Rarity, definition.PactID);
            property.ApplyMasterValues(definition.PactID, definition.NameKey, definition.FlavourKey, definition.Reusable, definition.Patron, definition.SpriteAddress, definition.Rarity);
            return property;
        }

    }
}
