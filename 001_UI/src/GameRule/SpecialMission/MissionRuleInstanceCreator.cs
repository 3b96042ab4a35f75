/*
 * Maps each special mission type to a factory that builds its rule object and to the placeholder
 * values used in that mission's text. MissionRuleContext bundles the managers a rule may need, and
 * each factory takes only what its rule constructor uses. Both public entry points first check the
 * build content policy, then look the type up in one static table and throw if it is absent.
 * Placeholder values are stored as functions, turned into strings only when text is replaced, and
 * then passed to the replacer as parallel arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BaseSystem;
using Buff.BuffManagerHelpers;
using Items;
using Items.Orders;
using Items.Quests;
using GameRule.Interface;
using GameRule.SpecialMission.MissionInstance;
using GameState;
using Map;
using Map.GridManagerHelpers;
using Pact;
using Utility.StringFormatter;

namespace GameRule.SpecialMission
{
    /// <summary>
    /// All values are fixed at construction. Each factory reads only the properties its rule needs.
    /// </summary>
    public sealed class MissionRuleContext
    {
        public MissionRuleContext(GameStateManager gameStateManager, GridManager gridManager,
            GridStreamingLoader gridStreamingLoader, OrderManager orderManager, PactManager pactManager,
            QuestManager questManager, RecipeManagers recipeManagers, BuffTagsRecorder buffTagsRecorder)
        {
            GameStateManager = gameStateManager;
            GridManager = gridManager;
            GridStreamingLoader = gridStreamingLoader;
            OrderManager = orderManager;
            PactManager = pactManager;
            QuestManager = questManager;
            RecipeManagers = recipeManagers;
            BuffTagsRecorder = buffTagsRecorder;
        }

        public GameStateManager GameStateManager { get; }
        public GridManager GridManager { get; }
        public GridStreamingLoader GridStreamingLoader { get; }
        public OrderManager OrderManager { get; }
        public PactManager PactManager { get; }
        public QuestManager QuestManager { get; }
        public RecipeManagers RecipeManagers { get; }
        public BuffTagsRecorder BuffTagsRecorder { get; }
    }

    public class MissionRuleInstanceCreator
    {
        /// <summary>
        /// Built once per type. A mission type with no entry here makes both CreateInstance and
        /// ReplaceRulePlaceholders throw. Each entry pairs a factory with zero or more placeholder
        /// pairs: LineMaster supplies three, SoManyOrders none.
        /// </summary>
        private static readonly IReadOnlyDictionary<MissionType, MissionRuleDefinition> Definitions =
            new Dictionary<MissionType, MissionRuleDefinition>
            {
                {
                    MissionType.HardResources,
                    new MissionRuleDefinition(
                        context => new MissionRuleHardResources(context.GridManager.GetMapObjectDictionary()),
                        Replacement("<count_multiplier>", 5))
                },
                {
                    MissionType.DeliverOrichalcum,
                    new MissionRuleDefinition(
                        context => new MissionRuleDeliverOrichalcum(context.GameStateManager, context.QuestManager))
                },
                {
                    MissionType.SpreadingWasteland,
                    new MissionRuleDefinition(
                        context => new MissionRuleSpreadingWasteland(
                            context.GameStateManager,
                            context.GridManager,
                            context.GridStreamingLoader),
                        Replacement("<minute_first_execution>", 5),
                        Replacement("<minute_interval_execution>", 5))
                },
                {
                    MissionType.CulturePlant,
                    new MissionRuleDefinition(
                        context => new MissionRuleCulturePlant(context.GameStateManager),
                        Replacement("<multiplier_repayment>", 10))
                },
                {
                    MissionType.SoManyOrders,
                    new MissionRuleDefinition(context => new MissionRuleSoManyOrders(context.PactManager))
                },
                {
                    MissionType.SoManyCalls,
                    new MissionRuleDefinition(context => new MissionRuleSoManyCalls(context.PactManager))
                },
                {
                    MissionType.SlowTransport,
                    new MissionRuleDefinition(
                        context => new MissionRuleSlowTransport(
                            context.GameStateManager,
                            context.GridManager.GetMapObjectDictionary(),
                            context.BuffTagsRecorder,
                            context.PactManager),
                        Replacement("<effect_value>", 2))
                },
                {
                    MissionType.SoManyFams,
                    new MissionRuleDefinition(
                        context => new MissionRuleSoManyFams(context.OrderManager, context.PactManager))
                },
                {MissionType.BlackMonday, new MissionRuleDefinition(_ => new MissionRuleBlackMonday())},
                {
                    MissionType.LineMaster,
                    new MissionRuleDefinition(
                        context => new MissionRuleLineMaster(context.RecipeManagers),
                        Replacement("<count_fuel_replaced>", 5),
                        Replacement("<count_wood>", 1),
                        Replacement("<multiplier_result>", 2))
                }
            };

        /// <summary>
        /// The context is passed to the factory unchanged, so a factory such as SlowTransport's
        /// reads the grid's map object dictionary at the moment the rule is created.
        /// </summary>
        public IMissionRule CreateInstance(MissionType missionType, MissionRuleContext context)
        {
            BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
            // The exception carries the requested type, which shows which table entry is missing.
            if (!Definitions.TryGetValue(missionType, out var definition))
            {
                throw new ArgumentOutOfRangeException(nameof(missionType), missionType,
                    "SpecialMission rule is not defined.");
            }

            return definition.CreateRule(context);
        }

        /// <summary>
        /// Static, so mission text can be filled without a context. A type with no placeholders
        /// still goes through the replacer, with empty arrays.
        /// </summary>
        public static string ReplaceRulePlaceholders(MissionType missionType, string text)
        {
            BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
            if (!Definitions.TryGetValue(missionType, out var definition))
            {
                throw new ArgumentOutOfRangeException(nameof(missionType), missionType,
                    "SpecialMission rule is not defined.");
            }

            return definition.ReplacePlaceholders(text);
        }

        /// <summary>
        /// Formats with the invariant culture, so 5 always becomes "5" whatever the device locale.
        /// The conversion is deferred into the returned function.
        /// </summary>
        private static (string from, Func<string> to) Replacement(string from, int to)
            => (from, () => to.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Lets a definition supply a value that is computed anew each time text is replaced,
        /// instead of a fixed number.
        /// </summary>
        private static (string from, Func<string> to) Replacement(string from, Func<string> to)
            => (from, to);

        /// <summary>
        /// Keeps the from-strings and to-functions in two arrays at matching indices, so entry i of
        /// one always pairs with entry i of the other.
        /// </summary>
        private sealed class MissionRuleDefinition
        {
            private readonly Func<MissionRuleContext, IMissionRule> _factory;
            private readonly string[] _replaceFrom;
            private readonly Func<string>[] _replaceTo;

            public MissionRuleDefinition(
                Func<MissionRuleContext, IMissionRule> factory,
                params (string from, Func<string> to)[] replacements)
            {
                _factory = factory;

                // Null or empty replacement lists get empty arrays, so ReplacePlaceholders runs
                // its loop zero times instead of failing.
                if (replacements == null || replacements.Length == 0)
                {
                    _replaceFrom = Array.Empty<string>();
                    _replaceTo = Array.Empty<Func<string>>();
                    return;
                }

                _replaceFrom = new string[replacements.Length];
                _replaceTo = new Func<string>[replacements.Length];
                for (var i = 0; i < replacements.Length; i++)
                {
                    _replaceFrom[i] = replacements[i].from;
                    _replaceTo[i] = replacements[i].to;
                }
            }

            /// <summary>
            /// A null factory yields null instead of throwing.
            /// </summary>
            public IMissionRule CreateRule(MissionRuleContext context) => _factory?.Invoke(context);

            public string ReplacePlaceholders(string text)
            {
                var replaceTo = new string[_replaceTo.Length];
                for (var i = 0; i < _replaceTo.Length; i++)
                {
                    // A null function or a null result becomes an empty string, so the replacer
                    // never receives null.
                    replaceTo[i] = _replaceTo[i]?.Invoke() ?? string.Empty;
                }

                return ParamReplacer.ReplaceParam(text, _replaceFrom, replaceTo);
            }
        }
    }
}
