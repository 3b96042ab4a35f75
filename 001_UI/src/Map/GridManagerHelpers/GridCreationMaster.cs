/*
 * Keeps one grid-creation repository loaded from CSV and serves its tables through static
 * read-only accessors. InitializeAsync must finish before any accessor is used, because each
 * accessor goes through Repository, which throws until loading has completed. Once loaded, later
 * InitializeAsync calls return without reloading.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Map.Biome;
using UnityEngine;

namespace Map.GridManagerHelpers
{
    /// <summary>
    /// グリッド生成用マスターデータの実行時読み取り専用の公開入口です。
    /// 配置ルール/マス地帯候補/拡張ルール/初期土地ルール/初期土地候補/
    /// チュートリアル固定地帯/チュートリアル固定配置物の各テーブルからの取得だけを行います。
    /// </summary>
    public static class GridCreationMaster
    {
        /// <summary>
        /// Set only by InitializeAsync and never replaced after a successful load.
        /// </summary>
        private static GridCreationMasterRepository _repository;
        /// <summary>
        /// Becomes true only after the loader returns, so a load that throws leaves it false and a
        /// later InitializeAsync call tries again.
        /// </summary>
        private static bool _isInitialized;

        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// マスターデータを読み込みます。初期化済みの場合は何もしません。
        /// </summary>
        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            // Checked before the initialized test, so an already-cancelled token throws even when
            // the data is already loaded.
            ct.ThrowIfCancellationRequested();
            if (_isInitialized)
            {
                return;
            }

            // The flag is assigned only after this await completes, so callers that reach
            // Repository while the load is in progress still get the exception.
            _repository = await GridCreationMasterCsvLoader.LoadAsync();
            _isInitialized = true;
        }

        /// <summary>
        /// <paramref name="biome"/> のマス地帯に紐づく出現物候補をリストで返します。
        /// </summary>
        public static IReadOnlyList<BiomeHarvestableSpawnDefinition> GetSpawns(BiomeType biome)
        {
            // Passes the request straight to the repository, and the accessors below do the same;
            // what an unknown key returns is decided there.
            return Repository.GetSpawns(biome);
        }

        /// <summary>
        /// 指定したステージの出現物有効化定義を返します。
        /// </summary>
        public static IReadOnlyList<HarvestableStageActivationDefinition> GetStageActivations(string stage)
        {
            return Repository.GetStageActivations(stage);
        }

        /// <summary>
        /// 指定した初期土地選択ルールの候補テーブル。
        /// </summary>
        public static IReadOnlyList<InitialLandCandidateDefinition> GetInitialLandCandidates(string ruleID)
        {
            return Repository.GetInitialLandCandidates(ruleID);
        }

        /// <summary>
        /// チュートリアルで使うフォールバック地帯候補です。
        /// </summary>
        public static IReadOnlyList<WeightedBiomeDefinition> TutorialFallbackBiomes => Repository.TutorialFallbackBiomes;

        /// <summary>
        /// チュートリアルの固定配置物定義です。
        /// </summary>
        public static IReadOnlyList<TutorialFixedObjectDefinition> TutorialFixedObjects => Repository.TutorialFixedObjects;

        /// <summary>
        /// 指定座標にチュートリアル固定地帯があれば、その地帯を返します。
        /// </summary>
        public static bool TryGetTutorialBiome(Vector2Int address, out BiomeType biome)
        {
            return Repository.TryGetTutorialBiome(address, out biome);
        }

        /// <summary>
        /// 指定座標のチュートリアル固定配置物を返します。
        /// </summary>
        public static IReadOnlyList<TutorialFixedObjectDefinition> GetTutorialObjects(Vector2Int address)
        {
            return Repository.GetTutorialObjects(address);
        }

        public static GridCreationMasterRepository Repository
        {
            get
            {
                // Both conditions are required, so a loader that returned null still makes every
                // accessor throw instead of returning null.
                if (_isInitialized && _repository != null)
                {
                    return _repository;
                }

                throw new System.InvalidOperationException("GridCreationMaster is not initialized.");
            }
        }

        /// <summary>
        /// Reads through Repository on every access, so it throws before initialization just like
        /// the methods above.
        /// </summary>
        public static PlacementRuleDefinition PlacementRule => Repository.PlacementRule;

        public static IReadOnlyList<WeightedBiomeDefinition> BiomeSelections => Repository.BiomeSelections;

        public static IReadOnlyList<BiomeExpansionRuleDefinition> BiomeExpansionRules => Repository.BiomeExpansionRules;

        public static IReadOnlyList<InitialLandSelectionRuleDefinition> InitialLandRules => Repository.InitialLandRules;
    }
}
