/*
 * Bundles the objects and lookups that executing a trade reward depends on into one immutable
 * value, so they travel together as a single argument instead of being gathered separately.
 */
using Items.Craft;
using Map;
using Map.MapObjects;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using Pact;
using System;
using System.Collections.Generic;

namespace UI.Trade
{
    /// <summary>
    /// 交易報酬を執行する際に必要な依存をまとめる
    /// </summary>
    public sealed class TradeRewardExecutionContext
    {
        /// <summary>
        /// 交易所付きの執行文脈を作る
        /// </summary>
        public TradeRewardExecutionContext(
            TradeObject tradeObject,
            TradeObjectMasterRepository repository,
            PactManager pactManager,
            GridManager gridManager,
            Func<string, Recipe> getRecipe,
            Func<CrafterKind, IEnumerable<ICraftAble>> enumerateCraftables)
        {
            // Each argument is stored as given, with no null checks. Every property is get-only,
            // so the bundle cannot change after construction.
            TradeObject = tradeObject;
            Repository = repository;
            PactManager = pactManager;
            GridManager = gridManager;
            // GetRecipe maps a string key to a Recipe, and EnumerateCraftables yields the
            // ICraftAble objects for a CrafterKind. Because both are delegates, the code that
            // builds the context decides where those lookups come from.
            GetRecipe = getRecipe;
            EnumerateCraftables = enumerateCraftables;
        }

        /// <summary>
        /// 執行対象の交易所
        /// </summary>
        public TradeObject TradeObject { get; }

        /// <summary>
        /// 交易所のマスターリポジトリ
        /// </summary>
        public TradeObjectMasterRepository Repository { get; }

        /// <summary>
        /// 契約マネージャー
        /// </summary>
        public PactManager PactManager { get; }

        /// <summary>
        /// グリッドマネージャー
        /// </summary>
        public GridManager GridManager { get; }

        /// <summary>
        /// レシピを調べるdelegate
        /// </summary>
        public Func<string, Recipe> GetRecipe { get; }

        /// <summary>
        /// 種別ごとのクラフト設備を列挙するdelegate
        /// </summary>
        public Func<CrafterKind, IEnumerable<ICraftAble>> EnumerateCraftables { get; }
    }
}
