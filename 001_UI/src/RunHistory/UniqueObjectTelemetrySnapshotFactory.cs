/*
 * Builds telemetry snapshots of unique map objects (quest portals, trade objects and telephones)
 * when they spawn and when they resolve. Spawn snapshots record configured demands and rewards.
 * Resolution snapshots reuse demands the caller captured earlier and add what was actually
 * granted. Private Capture helpers flatten demands and rewards into arrays, skipping null entries
 * and unrecognised kinds rather than failing. Each creator returns null when its source object is
 * missing, except CreatePortalResolution, which does no check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Items.IDemands;
using Items.IRewards;
using Map.MapObjects.PureClass.UniqueObjects;

namespace RunHistory
{
    internal static class UniqueObjectTelemetrySnapshotFactory
    {
        /// <summary>
        /// Only the four trade kinds map across. Any other value yields None, for which
        /// CaptureTradeReward records no reward.
        /// </summary>
        internal static UniqueObjectSpawnType GetTradeSpawnType(TradeObjectType tradeType)
        {
            return tradeType switch
            {
                TradeObjectType.TradePact => UniqueObjectSpawnType.TradePact,
                TradeObjectType.TradeRecipe => UniqueObjectSpawnType.TradeRecipe,
                TradeObjectType.TradeFam => UniqueObjectSpawnType.TradeFam,
                TradeObjectType.TradeTag => UniqueObjectSpawnType.TradeTag,
                _ => UniqueObjectSpawnType.None
            };
        }

        internal static UniqueObjectTelemetrySnapshot CreatePortalSpawn(QuestPortalObject portal)
        {
            // A missing portal and a portal with no quest both give no snapshot, since the demand
            // and reward both come from the quest.
            if (portal?.Quest == null)
            {
                return null;
            }

            // The quest's single demand is wrapped in a one-element array; if that demand is null,
            // CaptureDemands filters it out and the snapshot has no demands.
            return new UniqueObjectTelemetrySnapshot(
                UniqueObjectSpawnType.Portal,
                portal.ID,
                portal.Rarity,
                portal.Patron,
                CaptureDemands(new[] { portal.Quest.Demand }),
                CaptureConfiguredRewards(portal.Quest.Reward));
        }

        internal static UniqueObjectTelemetrySnapshot CreateTradeSpawn(
            UniqueObjectSpawnType spawnType,
            TradeObjectPropertyDefinition property,
            TradeObjectMasterRepository repository)
        {
            if (property == null || repository == null)
            {
                return null;
            }

            // Passing false to CaptureTradeReward leaves the granted ID and count empty, so this
            // records what the trade offers.
            return new UniqueObjectTelemetrySnapshot(
                spawnType,
                property.TradeID,
                property.Rarity,
                property.Patron,
                CaptureTradeDemandDefinitions(repository.GetDemands(property.TradeID)),
                CaptureTradeReward(spawnType, property.TradeID, repository, false));
        }

        internal static UniqueObjectTelemetrySnapshot CreateTelephoneSpawn(TelephonePropertyDefinition property)
        {
            if (property == null)
            {
                return null;
            }

            // The telephone demand is built by hand: "CashCost" on "Cash", with a null current
            // count and CostInitial as the goal. The reward carries only its configured count.
            return new UniqueObjectTelemetrySnapshot(
                UniqueObjectSpawnType.Telephone,
                property.ObjectID,
                property.Rarity,
                property.Patron,
                new[]
                {
                    new UniqueObjectDemandTelemetrySnapshot(
                        "CashCost",
                        "Cash",
                        null, property.CostInitial)
                },
                new[]
                {
                    new UniqueObjectRewardTelemetrySnapshot(
                        "ValueCount",
                        property.RewardKey,
                        configuredCount: property.RewardCount)
                });
        }

        internal static UniqueObjectResolutionTelemetrySnapshot CreateTradeResolution(
            TradeObject tradeObject,
            UniqueObjectSpawnType spawnType,
            IEnumerable<UniqueObjectDemandTelemetrySnapshot> capturedDemands)
        {
            if (tradeObject == null)
            {
                return null;
            }

            // The repository comes from TradeObjectMaster.GetRepository, not a parameter. Passing
            // true repeats the reward ID, and the count for fam and tag rewards, in the granted
            // fields. Demands pass through as the caller captured them.
            return new UniqueObjectResolutionTelemetrySnapshot(
                spawnType,
                tradeObject.ID,
                "TradeCompleted",
                capturedDemands,
                CaptureTradeReward(
                    spawnType,
                    tradeObject.ID,
                    TradeObjectMaster.GetRepository(),
                    true));
        }

        internal static UniqueObjectResolutionTelemetrySnapshot CreateTelephoneResolution(
            TelephonePropertyDefinition property,
            int consumedCost,
            RewardGrantResult grantResult)
        {
            if (property == null)
            {
                return null;
            }

            // The consumed cost fills both current and goal, so the demand reads as exactly met.
            // The granted key and count are filled only when grantResult reports a granted value
            // count.
            return new UniqueObjectResolutionTelemetrySnapshot(
                UniqueObjectSpawnType.Telephone,
                property.ObjectID,
                "TelephoneUsed",
                new[]
                {
                    new UniqueObjectDemandTelemetrySnapshot(
                        "CashCost",
                        "Cash",
                        consumedCost,
                        consumedCost)
                },
                new[]
                {
                    new UniqueObjectRewardTelemetrySnapshot(
                        "ValueCount",
                        property.RewardKey,
                        property.RewardCount,
                        grantResult.HasGrantedValueCount ? grantResult.RewardKey.GetID() : null,
                        grantResult.HasGrantedValueCount ? grantResult.Count : null)
                });
        }

        internal static UniqueObjectResolutionTelemetrySnapshot CreatePortalResolution(
            string portalId,
            IReward reward,
            RewardGrantResult grantResult,
            IEnumerable<UniqueObjectDemandTelemetrySnapshot> capturedDemands)
        {
            // A null reward gives an empty reward array by way of CaptureConfiguredRewards.
            return new UniqueObjectResolutionTelemetrySnapshot(
                UniqueObjectSpawnType.Portal,
                portalId,
                "PortalCycleCompleted",
                capturedDemands,
                CaptureGrantedRewards(reward, grantResult));
        }
        /// <summary>
        /// A null sequence gives an empty array, and null entries are skipped. Each entry is
        /// labelled with the demand's runtime type name and holds current and goal counts read at
        /// call time.
        /// </summary>
        internal static UniqueObjectDemandTelemetrySnapshot[] CaptureDemands(IEnumerable<IDemand> demands)
        {
            return (demands ?? Enumerable.Empty<IDemand>())
                .Where(demand => demand != null)
                .Select(demand => new UniqueObjectDemandTelemetrySnapshot(
                    demand.GetType().Name,
                    demand.GetDemandedID(),
                    demand.GetCurrentCount(),
                    demand.GetGoalCount()))
                .ToArray();
        }

        private static UniqueObjectDemandTelemetrySnapshot[] CaptureTradeDemandDefinitions(
            IEnumerable<TradeDemandDefinition> definitions)
        {
            // Count definitions keep their own DemandType and target. Recipe definitions become a
            // Recipe entry with goal 1 and no current count. Any other definition maps to null and
            // the Where drops it.
            return (definitions ?? Enumerable.Empty<TradeDemandDefinition>())
                .Select(definition => definition switch
                {
                    TradeCountsDemandDefinition counts => new UniqueObjectDemandTelemetrySnapshot(
                        counts.DemandType.ToString(),
                        counts.TargetID,
                        null, counts.Count),
                    TradeRecipeDemandDefinition recipe => new UniqueObjectDemandTelemetrySnapshot(
                        TradeDemandKind.Recipe.ToString(),
                        recipe.RecipeID,
                        null, 1),
                    _ => null
                })
                .Where(snapshot => snapshot != null)
                .ToArray();
        }

        private static UniqueObjectRewardTelemetrySnapshot[] CaptureConfiguredRewards(IReward reward)
        {
            if (reward == null)
            {
                return Array.Empty<UniqueObjectRewardTelemetrySnapshot>();
            }

            // Each non-null candidate of a random reward becomes its own
            // "RandomValueCountCandidate" entry with its configured count; CaptureGrantedRewards
            // later marks the candidate that was granted.
            if (reward is AddRandomValueCountReward randomValueCountReward)
            {
                return randomValueCountReward.RewardValueCounts
                    .Where(value => value != null)
                    .Select(value => FromValueCount("RandomValueCountCandidate", value))
                    .ToArray();
            }

            // A fixed value-count reward gives one entry named after its runtime type, or none
            // when its value count is null.
            if (reward is AddValueCountReward valueCountReward)
            {
                if (valueCountReward.RewardValueCount != null)
                {
                    return new[]
                    {
                        FromValueCount(reward.GetType().Name, valueCountReward.RewardValueCount)
                    };
                }

                return Array.Empty<UniqueObjectRewardTelemetrySnapshot>();
            }

            // Any other reward type is recorded by type name and GetRewardID, with no configured
            // count.
            return new[]
            {
                new UniqueObjectRewardTelemetrySnapshot(reward.GetType().Name, reward.GetRewardID(), null)
            };
        }

        private static UniqueObjectRewardTelemetrySnapshot[] CaptureGrantedRewards(
            IReward reward,
            RewardGrantResult grantResult)
        {
            var configured = CaptureConfiguredRewards(reward);
            // With no granted value count, the configured entries are returned unchanged, with
            // empty granted fields.
            if (!grantResult.HasGrantedValueCount)
            {
                return configured;
            }

            var grantedRewardId = grantResult.RewardKey.GetID();
            var result = new UniqueObjectRewardTelemetrySnapshot[configured.Length];
            for (var index = 0; index < configured.Length; index++)
            {
                var snapshot = configured[index];
                // Matching is an ordinal, case-sensitive comparison of IDs. For example,
                // candidates A, B and C with a grant of B × 3 leave A and C unchanged and mark B
                // with grantedId B and count 3. If several entries share B, each is marked; if
                // none matches, none is.
                var isGrantedReward = string.Equals(
                    snapshot.RewardId,
                    grantedRewardId,
                    StringComparison.Ordinal);

                // Each entry is rebuilt, keeping the type, ID and configured count of the
                // configured snapshot.
                result[index] = new UniqueObjectRewardTelemetrySnapshot(
                    snapshot.RewardType,
                    snapshot.RewardId,
                    snapshot.ConfiguredCount,
                    isGrantedReward ? grantedRewardId : null,
                    isGrantedReward ? grantResult.Count : null);
            }

            return result;
        }

        private static UniqueObjectRewardTelemetrySnapshot[] CaptureTradeReward(
            UniqueObjectSpawnType spawnType,
            string tradeId,
            TradeObjectMasterRepository repository,
            bool granted)
        {
            UniqueObjectRewardTelemetrySnapshot snapshot = null;

            // Pact and recipe rewards are recorded without counts. Fam-catalyst and tag rewards
            // carry their count as the configured count and, when granted, as the granted count
            // too. A spawn type with no case here, or a trade ID with no reward of that kind,
            // leaves snapshot null.
            switch (spawnType)
            {
                case UniqueObjectSpawnType.TradePact:
                    if (repository.TryGetPactReward(tradeId, out var pactReward))
                    {
                        snapshot = new UniqueObjectRewardTelemetrySnapshot(
                            "Pact",
                            pactReward.PactID,
                            null, grantedId: granted ? pactReward.PactID : null);
                    }
                    break;
                case UniqueObjectSpawnType.TradeRecipe:
                    if (repository.TryGetRecipeReward(tradeId, out var recipeReward))
                    {
                        snapshot = new UniqueObjectRewardTelemetrySnapshot(
                            "Recipe",
                            recipeReward.RecipeID,
                            null, grantedId: granted ? recipeReward.RecipeID : null);
                    }
                    break;
                case UniqueObjectSpawnType.TradeFam:
                    if (repository.TryGetFamReward(tradeId, out var famReward))
                    {
                        snapshot = new UniqueObjectRewardTelemetrySnapshot(
                            "FamCatalyst",
                            famReward.RewardID,
                            famReward.Count,
                            granted ? famReward.RewardID : null,
                            granted ? famReward.Count : null);
                    }
                    break;
                case UniqueObjectSpawnType.TradeTag:
                    if (repository.TryGetTagReward(tradeId, out var tagReward))
                    {
                        snapshot = new UniqueObjectRewardTelemetrySnapshot(
                            "Tag",
                            tagReward.RewardID,
                            tagReward.Count,
                            granted ? tagReward.RewardID : null,
                            granted ? tagReward.Count : null);
                    }
                    break;
            }

            // The result has zero or one entries.
            return snapshot == null
                ? Array.Empty<UniqueObjectRewardTelemetrySnapshot>()
                : new[] { snapshot };
        }
        private static UniqueObjectRewardTelemetrySnapshot FromValueCount(
            string rewardType,
            Items.ValueCountSettings.ValueCount value)
        {
            // Reads Key and Count directly; both callers skip null values before calling.
            return new UniqueObjectRewardTelemetrySnapshot(
                rewardType,
                value.Key.GetID(),
                value.Count);
        }
    }
}
