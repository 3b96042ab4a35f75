/*
 * Serves read-only special mission data loaded from CSV tables and decides which missions are
 * unlocked. SpecialMissionDefinition is the immutable row type. SpecialMissionMaster is a static
 * facade over a repository that InitializeAsync loads once, and every lookup passes through a
 * guard that throws until that load has finished. A mission counts as unlocked when save data
 * marks it, a perk grants it, or its required mission has been cleared. The union of those sources
 * is handed to the repository to filter missions per patron.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Map.Biome;
using UnityEngine;
using Utility.SaveData;
using Unlocks.Perks;

namespace GameRule.SpecialMission
{
    public sealed class SpecialMissionDefinition
    {
        public SpecialMissionDefinition(
            MissionType missionType,
            Patron ownerPatron,
            Patron[] missionPatrons,
            string hostFaceExpression,
            int order,
            string initPactPool,
            MissionType unlockRequiredMission)
        {
            MissionType = missionType;
            OwnerPatron = ownerPatron;
            // Null patron arrays become empty, so callers can iterate without checks.
            MissionPatrons = missionPatrons ?? Array.Empty<Patron>();
            // Blank or whitespace-only expressions fall back to "normal". Other values are
            // trimmed, so " happy " is stored as "happy".
            HostFaceExpression = string.IsNullOrWhiteSpace(hostFaceExpression)
                ? "normal"
                : hostFaceExpression.Trim();
            Order = order;
            InitPactPool = initPactPool;
            UnlockRequiredMission = unlockRequiredMission;
        }

        public MissionType MissionType { get; }
        public Patron OwnerPatron { get; }
        public Patron[] MissionPatrons { get; }
        public string HostFaceExpression { get; }
        public int Order { get; }
        public string InitPactPool { get; }
        /// <summary>
        /// MissionType.Undefined means there is no clearing requirement, so the mission is never
        /// unlocked by that route.
        /// </summary>
        public MissionType UnlockRequiredMission { get; }
    }

    public static class SpecialMissionMaster
    {
        private static SpecialMissionMasterRepository _repository;
        private static bool _isInitialized;

        /// <summary>
        /// Cancellation is checked only before loading starts. A call after a successful load
        /// returns at once without reloading.
        /// </summary>
        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (_isInitialized)
            {
                return;
            }

            _repository = await SpecialMissionMasterCsvLoader.LoadAsync(
                "SpecialMissionProperty",
                "SpecialMissionInitialResources",
                "SpecialMissionBiomeData",
                "SpecialMissionFixedObject");
            // Set only after the load completes, so a load that throws leaves the master
            // uninitialized and a later call can try again.
            _isInitialized = true;
        }

        /// <summary>
        /// Every public lookup reads through this property, so calling any of them before
        /// InitializeAsync finishes throws InvalidOperationException.
        /// </summary>
        private static SpecialMissionMasterRepository Repository
        {
            get
            {
                if (_isInitialized && _repository != null)
                {
                    return _repository;
                }

                throw new InvalidOperationException(
                    "SpecialMissionMaster is not initialized. Load SpecialMission CSV before use.");
            }
        }

        public static bool IsInitialized => _isInitialized;
        public static IReadOnlyList<SpecialMissionDefinition> GetAll() => Repository.GetAll();

        public static IReadOnlyList<SpecialMissionFixedObjectDefinition> GetAllFixedObjects() =>
            Repository.FixedObjects;

        /// <summary>
        /// Lists all patrons sorted by their enum integer values, whether or not they have any
        /// unlocked mission.
        /// </summary>
        public static IReadOnlyList<Patron> GetMissionMenuPatrons() =>
            Patrons.ALL_PATRONS.OrderBy(patron => (int)patron).ToArray();

        public static IReadOnlyList<Patron> GetPatronsWithUnlockedMissions()
        {
            // The unlocked set is computed once and reused for every patron.
            var unlockedMissionTypes = GetUnlockedMissionTypes();
            return GetMissionMenuPatrons()
                .Where(patron => Repository.GetUnlockedMissions(patron, unlockedMissionTypes).Length > 0)
                .ToArray();
        }

        public static bool HasUnlockedMission(Patron patron) => GetUnlockedMissions(patron).Length > 0;
        public static bool HasAnyUnlockedMission() => GetPatronsWithUnlockedMissions().Count > 0;

        public static bool TryGetDefinition(MissionType missionType, out SpecialMissionDefinition definition) =>
            Repository.TryGetDefinition(missionType, out definition);

        public static bool TryGetOwnerPatron(MissionType missionType, out Patron patron)
        {
            if (TryGetDefinition(missionType, out var definition))
            {
                patron = definition.OwnerPatron;
                return true;
            }

            // Undefined is the out value whenever no definition exists.
            patron = Patron.Undefined;
            return false;
        }

        public static Patron[] GetMissionPatrons(MissionType missionType) =>
            Repository.GetMissionPatrons(missionType);

        public static MissionType[] GetUnlockedMissions(Patron patron) =>
            Repository.GetUnlockedMissions(patron, GetUnlockedMissionTypes());

        /// <summary>
        /// Uses the same three sources as GetUnlockedMissionTypes, checked in order and stopping at
        /// the first one that holds.
        /// </summary>
        public static bool IsUnlocked(MissionType missionType)
        {
            return ZalraliaSaveDataAccessor.IsSpecialMissionUnlocked(missionType) ||
                   PerkEffectService.GetUnlockedSpecialMissions().Contains(missionType) ||
                   IsUnlockRequirementMet(missionType);
        }

        private static HashSet<MissionType> GetUnlockedMissionTypes()
        {
            // The set starts from save-data unlocks and adds perk unlocks, then the loop adds each
            // defined mission whose required mission is cleared. The set drops duplicates across
            // these sources.
            var missionTypes = new HashSet<MissionType>(ZalraliaSaveDataAccessor.GetUnlockedSpecialMissions());
            missionTypes.UnionWith(PerkEffectService.GetUnlockedSpecialMissions());

            foreach (var definition in Repository.GetAll())
            {
                if (IsUnlockRequirementMet(definition))
                {
                    missionTypes.Add(definition.MissionType);
                }
            }

            return missionTypes;
        }

        private static bool IsUnlockRequirementMet(MissionType missionType)
        {
            return TryGetDefinition(missionType, out var definition) && IsUnlockRequirementMet(definition);
        }

        private static bool IsUnlockRequirementMet(SpecialMissionDefinition definition)
        {
            // Both conditions must hold: a requirement must be defined, and save data must record
            // it as cleared.
            return definition.UnlockRequiredMission != MissionType.Undefined &&
                   ZalraliaSaveDataAccessor.IsSpecialMissionCleared(definition.UnlockRequiredMission);
        }

        public static bool TryGetBiome(MissionType missionType, Vector2Int address, out BiomeType biomeType) =>
            Repository.TryGetBiome(missionType, address, out biomeType);

        public static IReadOnlyList<SpecialMissionFixedObjectDefinition> GetFixedObjects(MissionType missionType,
            Vector2Int address) => Repository.GetFixedObjects(missionType, address);

        public static IReadOnlyList<SpecialMissionInitialResourceDefinition> GetInitialResources(
            MissionType missionType) => Repository.GetInitialResources(missionType);

        /// <summary>
        /// Checks the build content policy first, then returns the mission's resource and pact
        /// settings as one pair.
        /// </summary>
        public static (InitResourcesSettings resources, InitPactSettings pacts) CreateMissionSettings(
            MissionType missionType)
        {
            BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
            return Repository.CreateMissionSettings(missionType);
        }
    }
}
