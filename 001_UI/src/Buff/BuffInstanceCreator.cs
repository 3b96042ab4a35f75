/*
 * Builds the buff, relic and debuff objects and registers each one in a BuffDict under a string
 * key. CreateAllBuffInstance first gathers the shared sources these objects need: the main
 * delivery depositor's recorder and executors, the grid's harvestables and land purchase executor,
 * the order, repayment, craft and harvest executors, and the player inventory. It then passes them
 * into the constructors so each instance can attach to the event it reacts to, and hands every
 * instance the same BuffTagsRecorder. All the work runs synchronously, and the method returns an
 * already completed UniTask.
 */
using Buff.Buffs;
using Buff.BuffManagerHelpers;
using Buff.Debuffs;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.EditIfFamAdd;
using Items.Craft;
using Items.Delivery;
using Items.Inventory;
using Items.Orders;
using Items.Tag;
using Items.ValueCountSettings;
using System;
using System.Threading;
using UnityEngine;
using Buff.Relics;

namespace Buff
{
  #region BuffInstanceCreators
  public class BuffInstanceCreator : MonoBehaviour
  {
    /// <summary>
    /// Needs the scene singletons to exist already. DeliveryDepositor.MainDepositor and
    /// GameStateManager.Instance are checked and throw when null. InventoryManager.playerInventory,
    /// StatsCollector.Instance and GlobalHarvestRecorder.Instance are used without a check.
    /// </summary>
    public UniTask CreateAllBuffInstance(BuffDict d, CancellationToken token,
        BuffTagsRecorder r, Map.GridManager gridManager, OrderManager orderManager, OnIntervalExecutor onIntervalExecutor)
    {
      // Cancellation is observed only here, before anything is added to d. Once registration
      // starts, the token no longer stops it.
      token.ThrowIfCancellationRequested();
      DeliveryDepositor mainDepositor = DeliveryDepositor.MainDepositor;
      // Throws with the variable's name as the message before any instance is added, so a missing
      // depositor leaves d untouched.
      if (mainDepositor == null)
        throw new NullReferenceException(nameof(mainDepositor));
      GameState.GameStateManager gameStateManager = GameState.GameStateManager.Instance;
      if (gameStateManager == null)
        throw new NullReferenceException(nameof(gameStateManager));
      // These recorder and executor objects are passed to several constructors below, so more than
      // one instance can share and subscribe to the same executor.
      var mainRecorder = mainDepositor.GetRecorder();
      var convertTagExecutor = mainDepositor.GetOnDepositConvertExecutor();
      var depoCashRecordExecutor = mainDepositor.GetOnDepositRecordExecutor();
      var depoCashProgressExecutor = mainDepositor.GetOnDepositProgressExecutor();
      // Harvestable dictionary from the grid's map objects, used only by AllCritByTime below.
      var harvestables = gridManager.GetMapObjectDictionary().HarvestableDic;
      var onLandPurchaseExecutor = gridManager.LandPurchaseManager.OnLandPurchaseExecutor;
      var onOrderCompleteExecutor = orderManager.OnOrderCompleteExecutor;
      var inventoryManager = InventoryManager.playerInventory;
      var convertItemExecutor = inventoryManager.GetDepositor().ConvertItemExecutor;
      var onRepaymentExecutor = gameStateManager.GetOnRepaymentExecutor();
      var landPurchaseManager = gridManager.LandPurchaseManager;
      var onCraftCompleteExecutor = Stats.StatsCollector.Instance.OnCraftCompleteExecutor;
      var onHarvestExecutor = Stats.GlobalHarvestRecorder.Instance.OnHarvestExecutor;

        // Each key passed to AddInstance is normally repeated as the instance's tagID argument,
        // and the two strings are kept equal throughout. Monitoring, HDAStamp, FamIncome and
        // BuffGemMagic are the exceptions: their constructors hard-code that same string
        // themselves instead of taking it.
        d.AddInstance("ConvertOnRAllFuel",
            new BuffOnDepositConvertTagAllFuel(r, convertTagExecutor));

        // The patron list is looked up for the current game mode once, at creation time, so a
        // later mode change does not reach this instance.
        d.AddInstance("OnDeliveryPatronResources",
            new BuffOnDeliveryPatronResources(mainDepositor, gameStateManager.RepaymentItemDeposited, mainRecorder,
            GameState.StaticStateHolders.CurrentPatrons.Get(GameState.StaticStateHolders.CurrentGameMode.Get), r));

      d.AddInstance("SmelterSpeedByTime",
          BuffTemporaryFamsSpeed.CreateInstance(FamType.Smelter, 3f, "SmelterSpeedByTime", r));

        d.AddInstance("WorkerSpeedByTime",
           BuffTemporaryFamsSpeed.CreateWorkerSpeedInstance("WorkerSpeedByTime", r));

        d.AddInstance("AllCritByTime",
           BuffOverrideRareDropChance.CreateInstance(Harvestable.HarvestableType.All, harvestables, 1f, "AllCritByTime", r));

        d.AddInstance("ConveyorSpeedByTime",
            BuffTemporaryConveyorSpeed.CreateInstance("ConveyorSpeedByTime", r));

      d.AddInstance("CashByLandTime",
          new BuffCashByLandTime("CashByLandTime", r, mainRecorder, landPurchaseManager));

      d.AddInstance("AddAllResource",
          new BuffOnRecordAddAllResource("AddAllResource", r));

      d.AddInstance("AllFamSpeed",
          BuffTemporaryFamsSpeed.CreateInstance(FamTypes.ALL_CHARACTER_FAM, 1f, "AllFamSpeed", r));

        d.AddInstance("SummonerSpeed",
           BuffTemporaryFamsSpeed.CreateInstance(FamType.Summoner, 3f, "SummonerSpeed", r));

        d.AddInstance("OrderTag6ByAll",
          new BuffCashbackOrderTag(RecordableTags.COMMON, 1f, 1f,
          onOrderCompleteExecutor, "OrderTag6ByAll", r));

      d.AddInstance("FreeLandSupplies",
          new BuffOnRepaymentFreeLand(onRepaymentExecutor, "FreeLandSupplies", r));

      d.AddInstance("FreeLand",
          new BuffFreePurchase(onLandPurchaseExecutor, "FreeLand", r));

        d.AddInstance("ReduceSkillCost",
           new BuffReduceSkillCost("ReduceSkillCost", r));

      d.AddInstance("FasterOrder",
          new BuffFasterOrder("FasterOrder", r, orderManager.OrderTimer));

      // RelicMonitoring builds its fam speed modifier controller from gridManager inside its
      // constructor.
      d.AddInstance("Monitoring",
          new RelicMonitoring(gridManager, r));

        d.AddInstance("HDAStamp",
          new RelicHDAStamp(mainDepositor, r));

      // RelicTag2X10 and RelicTag6X10 differ only in their target tag set. Both reward
      // CASH_ADDER's tag ("Cash"), CASH_ADDER.Count (1) times the relic count, whenever a
      // delivered Construction or Chemical count reaches CASH_ADDER_THRESHOLD (15). For example, 2
      // relics and a Chemical delivery of 20 give an extra count of 1 × 2 = 2.
      d.AddInstance("RelicTag2X10",
          new RelicOnDepositExtraResourceTag(
              RelicOnDepositExtraResourceTag.CASH_ADDER.TagID,
              RelicOnDepositExtraResourceTag.CASH_ADDER.Count,
              new System.Collections.Generic.HashSet<string> { "Construction" },
              RelicOnDepositExtraResourceTag.CASH_ADDER_THRESHOLD,
              depoCashRecordExecutor,
              "RelicTag2X10",
              r));

      d.AddInstance("RelicTag6X10",
          new RelicOnDepositExtraResourceTag(
              RelicOnDepositExtraResourceTag.CASH_ADDER.TagID,
              RelicOnDepositExtraResourceTag.CASH_ADDER.Count,
               new System.Collections.Generic.HashSet<string> { "Chemical" },
              RelicOnDepositExtraResourceTag.CASH_ADDER_THRESHOLD,
              depoCashRecordExecutor,
              "RelicTag6X10",
              r));

      d.AddInstance("RelicLye",
          new RelicOnDepositItemBuff("OrderTag6ByAll", new System.Collections.Generic.Dictionary<string, int>
          {
              { "Lye", 10 },
              { "Soda", 100 }
          }, depoCashRecordExecutor, "RelicLye", r));

      d.AddInstance("RelicOrderTag6",
          new RelicOrderUseOtherTagBonus(
              onOrderCompleteExecutor, "Chemical", "RelicOrderTag6", r));
      d.AddInstance("RelicOrderTag1",
          new RelicOrderBonusTag(
              onOrderCompleteExecutor, new TagCount("Cash", 1), "RelicOrderTag1", r));

      d.AddInstance("RelicRepaymentTag4",
          new RelicRepaymentBonusTag(mainRecorder, onRepaymentExecutor, "Luxury", "RelicRepaymentTag4", r));

      d.AddInstance("ConveyorSupplies",
          new RelicRepaymentBonusItem(inventoryManager.GetDepositor(), onRepaymentExecutor,
          "Summon-Conveyor", "ConveyorSupplies", r));
        d.AddInstance("Conveyor2Supplies",
           new RelicRepaymentBonusItem(inventoryManager.GetDepositor(), onRepaymentExecutor,
           "Summon-Conveyor2", "Conveyor2Supplies", r));

      // OnPurchaseTag1 rewards a single fixed tag, while OnPurchaseTag6 below takes the tag ID
      // list of the current patrons, again resolved once here.
      d.AddInstance("OnPurchaseTag1",
          new BuffLandPurchaseBonusTag(mainRecorder, onLandPurchaseExecutor, "Cash", 0.2f, "OnPurchaseTag1", r));
        d.AddInstance("OnPurchaseTag6",
           new BuffLandPurchaseBonusTag(mainRecorder, onLandPurchaseExecutor,
           DevelopmentSponsorResources.GetTagIDs(GameState.StaticStateHolders.CurrentPatrons.Get(GameState.StaticStateHolders.CurrentGameMode.Get)), 0.5f, "OnPurchaseTag6", r));

      // nameof gives the string "RelicAllSmelter", so the key and the tagID stay identical to the
      // class name. The same holds for RelicCritCash further down.
      d.AddInstance("RelicAllSmelter",
          new RelicAllSmelter(convertItemExecutor, nameof(RelicAllSmelter), r));

      d.AddInstance("FamIncome",
          new RelicFamIncome(onIntervalExecutor, mainRecorder, r));

        d.AddInstance("WorkerIncome",
           new BuffWorkerIncome(onHarvestExecutor, mainRecorder, r));

      d.AddInstance("RelicCobalt",
          new BuffExtraResourceOnUseOnlyTagCraft(onCraftCompleteExecutor, mainRecorder, "RelicCobalt", r));
      d.AddInstance("RelicRuby",
          new BuffExtraResourceOnUseItemCraft(onCraftCompleteExecutor, mainRecorder, "RelicRuby", r));
        d.AddInstance("RelicAmethyst",
           new BuffLandPurchaseConsumeSelf(mainRecorder, onLandPurchaseExecutor, "Cash", 1,
           "RelicAmethyst", r));
      d.AddInstance("RelicJade",
          new BuffExtraResourceOnCritHarvest(onHarvestExecutor, mainRecorder, "RelicJade", r));
      d.AddInstance("BuffGemMagic",
          new RelicBuffGemMagic(mainRecorder, r));
      d.AddInstance(nameof(RelicCritCash),
          new RelicCritCash(onHarvestExecutor, mainRecorder, nameof(RelicCritCash), r));

      d.AddInstance("Smuggling",
          new RelicSmuggling(landPurchaseManager, onIntervalExecutor, r));

      // The four interval resource relics each record 15 of their tag every 15 seconds, multiplied
      // by the relic count. For example, 2 IntervalGrocery relics record 30 Grocery per interval.
      // These literals equal IntervalResource and GetCountResource.
      d.AddInstance("IntervalGrocery",
          new RelicIntervalGetValueCount(mainRecorder,
              new TagCount("Grocery", 15), onIntervalExecutor, 15f, "IntervalGrocery", r));

        d.AddInstance("IntervalChemical",
          new RelicIntervalGetValueCount(mainRecorder,
              new TagCount("Chemical", 15), onIntervalExecutor, 15f, "IntervalChemical", r));

        d.AddInstance("IntervalMagic",
          new RelicIntervalGetValueCount(mainRecorder,
              new TagCount("Magic", 15), onIntervalExecutor, 15f, "IntervalMagic", r));

        d.AddInstance("IntervalFuel",
            new RelicIntervalGetValueCount(mainRecorder,
                new TagCount("Fuel", 15), onIntervalExecutor, 15f, "IntervalFuel", r));

      // The fam interval relics record into the recorder returned by the player inventory's GetDB,
      // not into the main depositor's recorder, so their rewards are items.
      RegisterIntervalFamRelics(d, inventoryManager.GetDB(), onIntervalExecutor, r);


      // Debuff relics come last. They are registered in the same dictionary and wired to the same
      // shared executors as the buffs.
      d.AddInstance("CrimeCoin",
          new DebuffRelicCrimeCoin(depoCashRecordExecutor, mainRecorder, "CrimeCoin", r));
      d.AddInstance("CrimeLand",
          new DebuffRelicCrimeLand(mainRecorder, onLandPurchaseExecutor, "Cash", r));

        d.AddInstance("CrimeContract",
           new DebuffRelicCrimeContract(mainRecorder, onRepaymentExecutor, "CrimeContract", r));

        d.AddInstance("CancelGetFam",
           new DebuffRelicCancelGetFam(convertItemExecutor, r));

        d.AddInstance("FamExpense",
           new DebuffRelicFamExpense(onIntervalExecutor, mainRecorder, r));

        d.AddInstance("RepaymentLoseCash",
           new DebuffRelicRepaymentLoseCash(mainRecorder, onRepaymentExecutor, "RepaymentLoseCash", r));

      d.AddInstance("LoseTransportSpeed",
          new DebuffRelicLoseTransportSpeed("LoseTransportSpeed", r));

      // Nothing above awaits, so the task is already complete when it is returned.
      return UniTask.CompletedTask;
    }

    /// <summary>
    /// Static and internal, so fams' interval relics can be registered without a creator instance.
    /// Each relic gives ItemCount("Summon-…", 1) per relic count every 60 seconds, using the class
    /// constants. For example, 3 IntervalWorker relics add 3 Summon-Worker items each minute.
    /// </summary>
    internal static void RegisterIntervalFamRelics(BuffDict d, Items.IValueCountRecorder rewardRecorder,
        OnIntervalExecutor onIntervalExecutor, BuffTagsRecorder r)
    {
        d.AddInstance("IntervalWorker",
            new RelicIntervalGetValueCount(
                rewardRecorder,
                new ItemCount("Summon-Worker", RelicIntervalGetValueCount.GetCountFamWorker),
                onIntervalExecutor,
                RelicIntervalGetValueCount.IntervalFamWorker,
                "IntervalWorker",
                r));
        d.AddInstance("IntervalTransporter",
           new RelicIntervalGetValueCount(
               rewardRecorder,
               new ItemCount("Summon-Transporter", RelicIntervalGetValueCount.GetCountFamTransporter),
               onIntervalExecutor,
               RelicIntervalGetValueCount.IntervalFamTransporter,
               "IntervalTransporter",
               r));
        d.AddInstance("IntervalSmelter",
           new RelicIntervalGetValueCount(
               rewardRecorder,
               new ItemCount("Summon-Smelter", RelicIntervalGetValueCount.GetCountFamSmelter),
               onIntervalExecutor,
               RelicIntervalGetValueCount.IntervalFamSmelter,
               "IntervalSmelter",
               r));
        d.AddInstance("IntervalCrafter",
           new RelicIntervalGetValueCount(
               rewardRecorder,
               new ItemCount("Summon-Crafter", RelicIntervalGetValueCount.GetCountFamCrafter),
               onIntervalExecutor,
               RelicIntervalGetValueCount.IntervalFamCrafter,
               "IntervalCrafter",
               r));
        d.AddInstance("IntervalSummoner",
           new RelicIntervalGetValueCount(
               rewardRecorder,
               new ItemCount("Summon-Summoner", RelicIntervalGetValueCount.GetCountFamSummoner),
               onIntervalExecutor,
               RelicIntervalGetValueCount.IntervalFamSummoner,
               "IntervalSummoner",
               r));
    }
  }
  #endregion
}
