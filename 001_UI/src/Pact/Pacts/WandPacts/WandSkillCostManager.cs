/*
 * Prices and charges wand skill uses in two steps. TryReserve holds the tag costs in the resource
 * recorder. While a ReduceSkillCost buff tag is counted, it holds one proxy buff cost instead. The
 * returned reservation is then committed or rolled back through its manager, and only one may be
 * pending at a time. A committed resource payment multiplies the per-tag cost by
 * PaidUseMultiplier, a proxy payment leaves the price unchanged, and ForceCalc rebuilds every
 * exposed cost property from the current per-tag cost.
 */
using System;
using System.Collections.Generic;
using Buff.BuffManagerHelpers;
using Buff.Buffs;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.MapObjects.PureClass;
using Player;

namespace Pact.Pacts.WandPacts{
    /// <summary>
    /// Cost settings shared by a skill's pact and its cost manager. Empty tag IDs, a non-positive
    /// starting cost or a multiplier below 1 throw.
    /// </summary>
    public sealed class WandSkillCostDefinition{
        public WandSkillCostDefinition(
            string uniqueCostTagID,
            string commonCostTagID,
            int initialCostPerTag,
            int paidUseMultiplier){
            if(string.IsNullOrEmpty(uniqueCostTagID)) throw new ArgumentException("uniqueCostTagID");
            if(string.IsNullOrEmpty(commonCostTagID)) throw new ArgumentException("commonCostTagID");
            if(initialCostPerTag <= 0) throw new ArgumentOutOfRangeException("initialCostPerTag");
            if(paidUseMultiplier < 1) throw new ArgumentOutOfRangeException("paidUseMultiplier");
            UniqueCostTagID = uniqueCostTagID;
            CommonCostTagID = commonCostTagID;
            InitialCostPerTag = initialCostPerTag;
            PaidUseMultiplier = paidUseMultiplier;
        }

        public string UniqueCostTagID{ get; }
        public string CommonCostTagID{ get; }
        public int InitialCostPerTag{ get; }
        public int PaidUseMultiplier{ get; }

        /// <summary>
        /// Builds the list to reserve. Distinct tags give two entries of costPerTag each, so 100
        /// gives 100 and 100. Equal tags merge into one entry of twice the cost, so 100 gives 200.
        /// The doubling is done in long and clamped to 0..RECORD_MAX so that large costs do not
        /// overflow int.
        /// </summary>
        public TagCount[] CreateNormalizedCosts(int costPerTag){
            if(UniqueCostTagID == CommonCostTagID){
                return new[]{
                    new TagCount(UniqueCostTagID, ZALRALIAParamLimits.ClampInt(costPerTag * 2L, 0,
                        ZALRALIAParamLimits.RECORD_MAX))
                };
            }

            return new[]{
                new TagCount(UniqueCostTagID, costPerTag),
                new TagCount(CommonCostTagID, costPerTag)
            };
        }
    }

    /// <summary>
    /// Handle for one pending charge. TryReserve sets one of the two inner reservations and passes
    /// null for the other. IsPending turns false once the manager commits or rolls it back, which
    /// makes later calls no-ops.
    /// </summary>
    public sealed class WandSkillCostReservation{
        internal WandSkillCostReservation(
            WandSkillCostManager owner,
            ResourceTagsRecorder.TagReservation resourceReservation,
            BuffTagsRecorder.BuffTagReservation buffReservation){
            Owner = owner;
            ResourceReservation = resourceReservation;
            BuffReservation = buffReservation;
        }

        internal WandSkillCostManager Owner{ get; }
        internal ResourceTagsRecorder.TagReservation ResourceReservation{ get; }
        internal BuffTagsRecorder.BuffTagReservation BuffReservation{ get; }
        /// <summary>
        /// A buff reservation marks a proxy payment, which Commit exempts from the price increase.
        /// </summary>
        internal bool UsesCastingProxy{ get{ return BuffReservation != null; } }
        public bool IsPending{ get; internal set; } = true;

        public void Rollback(){
            Owner.Rollback(this);
        }

        internal bool Commit(){
            return Owner.Commit(this);
        }
    }

    public class WandSkillCostManager{
        private readonly BuffTagsRecorder _skillCostReducerBuffTagsRecorder;
        private readonly WandSkillCostDefinition _definition;
        /// <summary>
        /// Fixed buff cost spent per use while the reduce tag is active.
        /// </summary>
        private readonly TagCount _proxyCost = BuffReduceSkillCost.CONSUME_TAG_COUNT;
        /// <summary>
        /// The only reservation that Commit or Rollback will accept; cleared by either one.
        /// </summary>
        private WandSkillCostReservation _activeReservation;
        /// <summary>
        /// Current per-tag price; it starts at InitialCostPerTag and changes only on paid commits.
        /// </summary>
        private int _currentCostPerTag;

        public WandSkillCostManager(BuffTagsRecorder recorder, WandSkillCostDefinition definition){
            _skillCostReducerBuffTagsRecorder = recorder;
            _definition = definition ?? throw new ArgumentNullException("definition");
            _currentCostPerTag = definition.InitialCostPerTag;
            ForceCalc();
        }

        /// <summary>
        /// Counts paid commits only, while UsedCount also counts proxy commits.
        /// </summary>
        public int PriceRaiseCount{ get; private set; }

        public int UsedCount{ get; private set; }

        public TagCount CostCommon{ get; private set; }
        public TagCount CostUnique{ get; private set; }
        public int CostCommonWithoutOverride{ get; private set; }
        public int CostUniqueWithoutOverride{ get; private set; }
        public IReadOnlyList<TagCount> NormalizedCosts{ get; private set; }

        private ResourceTagsRecorder GetTagsRecorder(){
            return GameStateManager.Instance.GetTagsRecorder();
        }

        /// <summary>
        /// _currentCostPerTag is copied into every cost property; the WithoutOverride values equal
        /// the current cost here.
        /// </summary>
        public void ForceCalc(){
            CostCommonWithoutOverride = _currentCostPerTag;
            CostUniqueWithoutOverride = _currentCostPerTag;
            CostCommon = new TagCount(_definition.CommonCostTagID, _currentCostPerTag);
            CostUnique = new TagCount(_definition.UniqueCostTagID, _currentCostPerTag);
            NormalizedCosts = _definition.CreateNormalizedCosts(_currentCostPerTag);
        }

        public bool IsReduceTag(){
            // With no recorder, the lifted comparison of null with 0 is false, so no reduction
            // applies.
            return _skillCostReducerBuffTagsRecorder?.GetCount("ReduceSkillCost") > 0;
        }

        public bool TryReserve(out WandSkillCostReservation reservation){
            reservation = null;
            // Refuses while an earlier reservation is still pending.
            if(_activeReservation != null && _activeReservation.IsPending){
                return false;
            }

            ForceCalc();
            if(IsReduceTag()){
                // If the proxy cost cannot be held, this returns false without falling back to
                // resources.
                if(!_skillCostReducerBuffTagsRecorder.TryReserve(_proxyCost,
                       out BuffTagsRecorder.BuffTagReservation buffReservation)){
                    return false;
                }

                reservation = new WandSkillCostReservation(this, null, buffReservation);
                _activeReservation = reservation;
                return true;
            }

            ResourceTagsRecorder recorder = GetTagsRecorder();
            // A missing recorder and too few resources both show the failure message and return
            // false.
            if(recorder == null || !recorder.TryReserve(NormalizedCosts,
                   out ResourceTagsRecorder.TagReservation resourceReservation)){
                MessageSpawner.Instance?.SpawnFailed("LackExecuteCost").Forget();
                return false;
            }

            reservation = new WandSkillCostReservation(this, resourceReservation, null);
            _activeReservation = reservation;
            return true;
        }

        /// <summary>
        /// A stale or foreign reservation returns false and changes nothing. A failed inner commit
        /// is rolled back and returns false, so counters and price stay as they were.
        /// </summary>
        internal bool Commit(WandSkillCostReservation reservation){
            if(!IsActiveReservation(reservation)){
                return false;
            }

            if(reservation.UsesCastingProxy){
                if(!reservation.BuffReservation.Commit()){
                    Rollback(reservation);
                    return false;
                }
            } else if(!reservation.ResourceReservation.Commit(StatsCashReason.WandSkillExpense)){
                Rollback(reservation);
                return false;
            }

            reservation.IsPending = false;
            _activeReservation = null;
            UsedCount++;
            if(!reservation.UsesCastingProxy){
                PriceRaiseCount++;
                // The product is computed in long and then clamped. For example, 100 with
                // multiplier 3 becomes 300 for the next reservation.
                _currentCostPerTag = ZALRALIAParamLimits.ClampInt((long)_currentCostPerTag * _definition.PaidUseMultiplier, 0,
                    ZALRALIAParamLimits.RECORD_MAX);
            }

            // Recomputed so the exposed costs show the new price.
            ForceCalc();
            return true;
        }

        /// <summary>
        /// Releases the held cost and frees the pending slot. Reservations that are stale or from
        /// another manager are ignored.
        /// </summary>
        internal void Rollback(WandSkillCostReservation reservation){
            if(!IsActiveReservation(reservation)){
                return;
            }

            if(reservation.UsesCastingProxy){
                reservation.BuffReservation.Rollback();
            } else{
                reservation.ResourceReservation.Rollback();
            }

            reservation.IsPending = false;
            _activeReservation = null;
        }

        public void RollbackActiveReservation(){
            _activeReservation?.Rollback();
        }

        /// <summary>
        /// A reservation counts as active only if it is still pending, was made by this manager,
        /// and is the one currently stored.
        /// </summary>
        private bool IsActiveReservation(WandSkillCostReservation reservation){
            return reservation != null &&
                   reservation.IsPending &&
                   reservation.Owner == this &&
                   _activeReservation == reservation;
        }
    }
}
