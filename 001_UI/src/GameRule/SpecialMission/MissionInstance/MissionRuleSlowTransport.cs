/*
 * At game start, two conveyor-speed pacts are excluded from every pact pool. The rule then tracks
 * the grid addresses of character Fams among connectable map objects and turns their count into a
 * "LoseTransportSpeed" tag contribution. The address set is seeded from the current dictionary and
 * then kept in step by add and remove subscriptions tied to the game state manager's lifetime.
 * Only changes that actually alter the set recompute the penalty.
 */
using System.Collections.Generic;
using Buff.BuffManagerHelpers;
using Fams;
using GameRule.Interface;
using GameState;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass;
using ObservableCollections;
using R3;
using UnityEngine;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// 運送速度低下ミッション。配置済みのキャラクターFam数に応じて運送速度低下タグを加算し、
    /// コンベア速度系の契約を全プールから除外する。
    /// </summary>
    public sealed class MissionRuleSlowTransport : IMissionRule, IOnStartGame
    {
        private static readonly IReadOnlyList<string> EXCLUDED_PACT_IDS = new[]
        {
            "ConveyorSpeedByResourceCostPact",
            "ConveyorSpeedByFixedCostPact",
        };

        private readonly GameStateManager _gameStateManager;
        private readonly MapObjectDictionary _mapObjectDictionary;
        private readonly Pact.PactManager _pactManager;
        private readonly MissionRuleTagContribution _penaltyContribution;
        /// <summary>
        /// Addresses of the character Fams currently placed; the size of this set drives the
        /// penalty, and a repeated add for the same address is ignored.
        /// </summary>
        private readonly HashSet<Vector2Int> _characterFamAddresses = new();
        /// <summary>
        /// This flag is set before any other work, so a second call does nothing, even if setup
        /// stopped early because a dependency was null.
        /// </summary>
        private bool _isStarted;

        public MissionType Type => MissionType.SlowTransport;

        public MissionRuleSlowTransport(
            GameStateManager gameStateManager,
            MapObjectDictionary mapObjectDictionary,
            BuffTagsRecorder buffTagsRecorder,
            Pact.PactManager pactManager)
        {
            _gameStateManager = gameStateManager;
            _mapObjectDictionary = mapObjectDictionary;
            _pactManager = pactManager;
            // Without a recorder there is no contribution, and all Fam tracking below is skipped.
            _penaltyContribution = buffTagsRecorder == null
                ? null
                : new MissionRuleTagContribution(buffTagsRecorder, "LoseTransportSpeed");
        }

        public void ExecuteOnStart()
        {
            if (_isStarted) return;
            _isStarted = true;

            _pactManager?.ExcludePactsFromAllPools(EXCLUDED_PACT_IDS);
            // The pact exclusion above still takes effect when these dependencies are missing.
            if (_gameStateManager == null || _mapObjectDictionary == null || _penaltyContribution == null) return;

            foreach (var (address, mapObject) in _mapObjectDictionary.ConnectableDic)
            {
                if (IsCharacterFam(mapObject))
                {
                    _characterFamAddresses.Add(address);
                }
            }

            _mapObjectDictionary.ConnectableDic.ObserveDictionaryAdd()
                .Subscribe(addEvent =>
                {
                    // Only character Fams are recorded, and the penalty is refreshed only when the
                    // address was new to the set.
                    if (!IsCharacterFam(addEvent.Value)) return;
                    if (_characterFamAddresses.Add(addEvent.Key))
                    {
                        RefreshPenalty();
                    }
                })
                .AddTo(_gameStateManager);

            _mapObjectDictionary.ConnectableDic.ObserveDictionaryRemove()
                .Subscribe(removeEvent =>
                {
                    // The object type is not checked here, because the set holds only character
                    // Fam addresses, so Remove succeeds only for them.
                    if (_characterFamAddresses.Remove(removeEvent.Key))
                    {
                        RefreshPenalty();
                    }
                })
                .AddTo(_gameStateManager);

            // Seeding the set does not refresh anything, so the penalty for the initial Fams is
            // applied here once.
            RefreshPenalty();
        }

        private static bool IsCharacterFam(ConnectableObject mapObject)
        {
            // Only FamObject instances whose Fam type is in ALL_CHARACTER_FAM count.
            return mapObject is FamObject famObject && FamTypes.ALL_CHARACTER_FAM.Contains(famObject.GetFamType());
        }

        private void RefreshPenalty()
        {
            // FAM が 50 体でちょうど 100% まで上がるように、2% / FAM で上限を 100% にする。
            var raisePercent = Mathf.Min(_characterFamAddresses.Count * 2, 100);
            // For example, 12 Fams give 24, while 60 Fams are capped at 100.
            _penaltyContribution.SetCount(raisePercent);
        }
    }
}
