/*
 * Builds the static list of ADV episode definitions for every patron. Each one is an
 * EpisodeDefinition with an id, a patron, a sort order and unlock conditions. Create walks each
 * patron's story in order, and AddSequentialEpisodes turns a list of Seq specs into a chain where
 * each episode needs the previous one read. Each chained episode also gets a per-order currency
 * cost, optional reads of other patrons' episodes, a special mission clear and any extra
 * conditions. AddSpecialEpisode and AddHiddenFailedEpisode then add side episodes, whose order
 * NonSequentialOrderOffset pushes past the sequential range. Cross references are written as
 * strings such as "*Lucifer_sister_complex", and TryParseEpisodeId splits them into a patron and
 * an episode name.
 */
using System;
using System.Collections.Generic;
using Adventure.EpisodeManagement;

namespace Adventure
{
    /// <summary>
    /// ADV エピソードの静的定義を組み立てる定義書。
    /// </summary>
    public static class AdvEpisodeMaster
    {
        /// <summary>
        /// Currency cost per order for Gehenna episodes, indexed by SequentialEpisodeSpec.Order.
        /// Index 0 is free, so the first episode gets no currency condition.
        /// </summary>
        private static readonly int[] GehennaCurrencyCosts = { 0, 30, 100, 300 };
        /// <summary>
        /// Currency cost per order for every other patron; orders 4 and 5 both cost 1500. Orders
        /// outside the array cost nothing, as GetCurrencyCost returns 0 for them.
        /// </summary>
        private static readonly int[] CommonCurrencyCosts = { 0, 100, 300, 750, 1500, 1500, 3000 };
        /// <summary>
        /// Added to the order of special and hidden episodes so they sort after sequential orders 0
        /// to 6. Hidden failed episodes add a further 100 on top.
        /// </summary>
        private const int NonSequentialOrderOffset = 1000;

        /// <summary>
        /// Returns a newly built list on each call. Each patron block adds its sequential chain
        /// first and then its side episodes, so the list is grouped by patron in the order Gehenna,
        /// Lucifer, Mammon, Leviathan, Belphegor, Satan.
        /// </summary>
        public static IReadOnlyList<EpisodeDefinition> Create()
        {
            var episodes = new List<EpisodeDefinition>();

            // Gehenna order 3 costs 300 and needs all five listed episodes of other patrons read,
            // in addition to Gehenna order 2.
            AddSequentialEpisodes(episodes, BaseSystem.Patron.Gehenna, new[]
            {
                Seq("001", 0),
                Seq("the_fool", 1),
                Seq("business_recommendation", 2),
                Seq("fallen_angel", 3, productOnly: true, requiredReadEpisodeIds: new[]
                {
                    "*Lucifer_sister_complex", "*Mammon_promotion", "*Leviathan_case_13",
                    "*Belphegor_bad_friends", "*Satan_incident"
                })
            });
            // The order of 0 becomes 1000. The only unlock rule is tutorial completion, with no
            // read chain and no cost.
            AddSpecialEpisode(episodes, BaseSystem.Patron.Gehenna, "tutorial_complete", 0,
                new IAdvUnlockCondition[] { new AdvTutorialCompletedUnlockCondition() });
            // Gehenna's failed episode passes order 3, giving 1103, and is not product-only,
            // unlike the failed episodes of the other patrons.
            AddHiddenFailedEpisode(episodes, BaseSystem.Patron.Gehenna, 3, productOnly: false);

            // Lucifer order 6 ends up needing order 5 read, 3000 currency, and a Lucifer clear on
            // Inferno1 supplied through extraConditions.
            AddSequentialEpisodes(episodes, BaseSystem.Patron.Lucifer, new[]
            {
                Seq("001", 0),
                Seq("too_kind", 1),
                Seq("proxy", 2),
                Seq("sister_complex", 3),
                Seq("the_pride", 4, productOnly: true, requiredReadEpisodeIds: new[]
                {
                    "*Gehenna_fallen_angel"
                }),
                Seq("job_training", 5, productOnly: true, specialMission: GameRule.SpecialMission.MissionType.HardResources),
                Seq("automation", 6,
                    productOnly: true,
                    extraConditions: new IAdvUnlockCondition[]
                    {
                        new AdvPatronDifficultyClearUnlockCondition(
                            BaseSystem.Patron.Lucifer,
                            GameState.Difficulty.Inferno1)
                    })
            });
            AddHiddenFailedEpisode(episodes, BaseSystem.Patron.Lucifer, 0, productOnly: true);

            // Every Mammon episode is product-only. The last one uses episodeIdOverride exactly as
            // written for its id, instead of combining the patron and the name.
            AddSequentialEpisodes(episodes, BaseSystem.Patron.Mammon, new[]
            {
                Seq("001", 0, productOnly: true),
                Seq("bookkeeping", 1, productOnly: true),
                Seq("why_you_earn", 2, productOnly: true),
                Seq("promotion", 3, productOnly: true),
                Seq("baggage inspection", 4, productOnly: true),
                Seq("model_citizen", 5, productOnly: true, specialMission: GameRule.SpecialMission.MissionType.SpreadingWasteland),
                Seq("hide_point", 6,
                    productOnly: true,
                    extraConditions: new IAdvUnlockCondition[]
                    {
                        new AdvPatronDifficultyClearUnlockCondition(
                            BaseSystem.Patron.Mammon,
                            GameState.Difficulty.Inferno1)
                    },
                    episodeIdOverride: "Mammon _hide_point")
            });
            AddHiddenFailedEpisode(episodes, BaseSystem.Patron.Mammon, 0, productOnly: true);

            // Leviathan order 6 needs Lucifer's job_training read and a Leviathan Inferno1 clear,
            // and it takes its id from the override string.
            AddSequentialEpisodes(episodes, BaseSystem.Patron.Leviathan, new[]
            {
                Seq("001", 0),
                Seq("temperature_difference", 1),
                Seq("ideal_fam", 2),
                Seq("case_13", 3),
                Seq("dictators_order", 4, productOnly: true),
                Seq("lemonade", 5, productOnly: true, specialMission: GameRule.SpecialMission.MissionType.CulturePlant),
                Seq("with_lucifer", 6,
                    productOnly: true,
                    requiredReadEpisodeIds: new[] { "*Lucifer_job_training" },
                    extraConditions: new IAdvUnlockCondition[]
                    {
                        new AdvPatronDifficultyClearUnlockCondition(
                            BaseSystem.Patron.Leviathan,
                            GameState.Difficulty.Inferno1)
                    },
                    episodeIdOverride: "Leviatan_with_lucifer")
            });
            AddHiddenFailedEpisode(episodes, BaseSystem.Patron.Leviathan, 0, productOnly: true);

            AddSequentialEpisodes(episodes, BaseSystem.Patron.Belphegor, new[]
            {
                Seq("001", 0, productOnly: true),
                Seq("neat_thing_not_to_do", 1, productOnly: true),
                Seq("order_collector", 2, productOnly: true),
                Seq("bad_friends", 3, productOnly: true),
                Seq("the_problem", 4, productOnly: true),
                Seq("war_against_all", 5,
                    productOnly: true,
                    specialMission: GameRule.SpecialMission.MissionType.BlackMonday),
                Seq("how_to_summon", 6,
                    productOnly: true,
                    extraConditions: new IAdvUnlockCondition[]
                    {
                        new AdvPatronDifficultyClearUnlockCondition(
                            BaseSystem.Patron.Belphegor,
                            GameState.Difficulty.Inferno1)
                    })
            });
            AddHiddenFailedEpisode(episodes, BaseSystem.Patron.Belphegor, 0, productOnly: true);

            // Satan orders 4 and 6 each also need one episode of another patron read.
            AddSequentialEpisodes(episodes, BaseSystem.Patron.Satan, new[]
            {
                Seq("001", 0),
                Seq("killing_time", 1),
                Seq("everyday_fighting", 2),
                Seq("incident", 3),
                Seq("job_of_nothing", 4, productOnly: true, requiredReadEpisodeIds: new[] { "*Lucifer_sister_complex" }),
                Seq("perfect_leader", 5, productOnly: true, specialMission: GameRule.SpecialMission.MissionType.DeliverOrichalcum),
                Seq("vs_mammon", 6,
                    productOnly: true,
                    requiredReadEpisodeIds: new[] { "*Belphegor_bad_friends" },
                    extraConditions: new IAdvUnlockCondition[]
                    {
                        new AdvPatronDifficultyClearUnlockCondition(
                            BaseSystem.Patron.Satan,
                            GameState.Difficulty.Inferno1)
                    })
            });
            AddHiddenFailedEpisode(episodes, BaseSystem.Patron.Satan, 0, productOnly: true);

            return episodes;
        }

        /// <summary>
        /// Shorthand for building a SequentialEpisodeSpec. A null list or MissionType.Undefined
        /// means no condition of that kind.
        /// </summary>
        private static SequentialEpisodeSpec Seq(
            string episodeName,
            int order,
            bool productOnly = false,
            GameRule.SpecialMission.MissionType specialMission = GameRule.SpecialMission.MissionType.Undefined,
            IReadOnlyList<string> requiredReadEpisodeIds = null,
            IReadOnlyList<IAdvUnlockCondition> extraConditions = null,
            string episodeIdOverride = null)
        {
            return new SequentialEpisodeSpec(
                episodeName,
                order,
                productOnly,
                specialMission,
                requiredReadEpisodeIds,
                extraConditions,
                episodeIdOverride);
        }

        /// <summary>
        /// Adds conditions in this order: previous episode read, currency cost, listed reads,
        /// special mission, then extras. The previous link uses specs[i - 1].GetEpisodeId, so an
        /// override on one spec is also the id the next spec must have read. Example: Lucifer order
        /// 2, "proxy", gets a read condition on "too_kind" and a currency condition of 300.
        /// </summary>
        private static void AddSequentialEpisodes(
            List<EpisodeDefinition> episodes,
            BaseSystem.Patron patron,
            IReadOnlyList<SequentialEpisodeSpec> specs)
        {
            for (var i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                var conditions = new List<IAdvUnlockCondition>();

                // The first spec has no predecessor, so only later specs are chained.
                if (i > 0)
                {
                    conditions.Add(new AdvEpisodeReadUnlockCondition(patron, specs[i - 1].GetEpisodeId(patron)));
                }

                // A cost of zero, from order 0 or from an order past the end of the table, adds no
                // currency condition.
                var currencyCost = GetCurrencyCost(patron, spec.Order);
                if (currencyCost > 0)
                {
                    conditions.Add(new AdvCurrencyUnlockCondition(patron, currencyCost));
                }

                AddReadConditions(conditions, spec.RequiredReadEpisodeIds);

                if (spec.SpecialMission != GameRule.SpecialMission.MissionType.Undefined)
                {
                    conditions.Add(new AdvSpecialMissionClearUnlockCondition(spec.SpecialMission));
                }

                if (spec.ExtraConditions != null)
                {
                    conditions.AddRange(spec.ExtraConditions);
                }

                // An empty condition list is passed as null. For example, a Gehenna or Lucifer
                // order 0 episode with no extras gets no unlock conditions at all.
                episodes.Add(new EpisodeDefinition(
                    spec.GetEpisodeId(patron),
                    patron,
                    spec.Order,
                    conditions.Count > 0 ? conditions : null,
                    null,
                    initialRead: true,
                    productOnly: spec.ProductOnly));
            }
        }

        /// <summary>
        /// Adds a standalone episode whose id is the patron plus the name and whose order is offset
        /// by 1000. The unlock and history visibility conditions are passed through unchanged, and
        /// the remaining flags are fixed values.
        /// </summary>
        private static void AddSpecialEpisode(
            List<EpisodeDefinition> episodes,
            BaseSystem.Patron patron,
            string episodeName,
            int order,
            IEnumerable<IAdvUnlockCondition> unlockConditions,
            IEnumerable<IAdvHistoryVisibilityCondition> historyVisibilityConditions = null,
            bool productOnly = false)
        {
            episodes.Add(new EpisodeDefinition(
                new EpisodeId(patron, episodeName),
                patron,
                NonSequentialOrderOffset + order,
                unlockConditions,
                historyVisibilityConditions,
                false,
                productOnly,
                false,
                true,
                true,
                false,
                false));
        }

        /// <summary>
        /// Adds the patron's "failed" episode, which needs at least one total defeat. Its order is
        /// 1100 plus the given order, for example 1100 for Lucifer.
        /// </summary>
        private static void AddHiddenFailedEpisode(
            List<EpisodeDefinition> episodes,
            BaseSystem.Patron patron,
            int order,
            bool productOnly)
        {
            var unlockConditions = new List<IAdvUnlockCondition>
            {
                new AdvTotalDefeatCountUnlockCondition(1)
            };

            // Gehenna gets only the total defeat rule. Every other patron also gets an
            // AdvMostUsedPatronDefeatCountUnlockCondition for that patron with a count of 1.
            if (patron != BaseSystem.Patron.Gehenna)
            {
                unlockConditions.Add(new AdvMostUsedPatronDefeatCountUnlockCondition(patron, 1));
            }

            episodes.Add(new EpisodeDefinition(
                new EpisodeId(patron, "failed"),
                patron,
                NonSequentialOrderOffset + 100 + order,
                unlockConditions,
                null,
                false,
                productOnly,
                true,
                true,
                true,
                true,
                true));
        }

        /// <summary>
        /// Chooses the Gehenna table or the common table and indexes it by order; a negative or too
        /// large order returns 0. Example: Satan order 6 costs 3000, and Gehenna order 3 costs 300.
        /// </summary>
        private static int GetCurrencyCost(BaseSystem.Patron patron, int order)
        {
            var costs = patron == BaseSystem.Patron.Gehenna ? GehennaCurrencyCosts : CommonCurrencyCosts;
            return order >= 0 && order < costs.Length ? costs[order] : 0;
        }

        /// <summary>
        /// Null means there are no extra reads. Each string is parsed into a patron and an episode
        /// name, and strings that fail to parse are skipped without any error.
        /// </summary>
        private static void AddReadConditions(
            List<IAdvUnlockCondition> conditions,
            IReadOnlyList<string> requiredReadEpisodeIds)
        {
            if (requiredReadEpisodeIds == null)
            {
                return;
            }

            for (var i = 0; i < requiredReadEpisodeIds.Count; i++)
            {
                if (!TryParseEpisodeId(requiredReadEpisodeIds[i], out var patron, out var episodeName))
                {
                    continue;
                }

                conditions.Add(new AdvEpisodeReadUnlockCondition(patron, episodeName));
            }
        }

        /// <summary>
        /// Parses strings of the form "*Patron_name", where the leading '*' is optional. It splits
        /// at the first underscore, so "*Lucifer_sister_complex" gives Lucifer and
        /// "sister_complex". It fails on null or blank input, when there is no underscore, when the
        /// underscore is the first or last character, or when the prefix is not a Patron member
        /// name.
        /// </summary>
        private static bool TryParseEpisodeId(string raw, out BaseSystem.Patron patron, out string episodeName)
        {
            patron = BaseSystem.Patron.Undefined;
            episodeName = string.Empty;

            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var value = raw[0] == '*' ? raw.Substring(1) : raw;
            var separatorIndex = value.IndexOf('_');
            if (separatorIndex <= 0 || separatorIndex >= value.Length - 1)
            {
                return false;
            }

            if (!Enum.TryParse(value.Substring(0, separatorIndex), out patron))
            {
                return false;
            }

            episodeName = value.Substring(separatorIndex + 1);
            return true;
        }

        /// <summary>
        /// Immutable description of one sequential episode as written in Create.
        /// AddSequentialEpisodes turns it into unlock conditions and an EpisodeDefinition.
        /// </summary>
        private readonly struct SequentialEpisodeSpec
        {
            public SequentialEpisodeSpec(
                string episodeName,
                int order,
                bool productOnly,
                GameRule.SpecialMission.MissionType specialMission,
                IReadOnlyList<string> requiredReadEpisodeIds,
                IReadOnlyList<IAdvUnlockCondition> extraConditions,
                string episodeIdOverride)
            {
                EpisodeName = episodeName;
                Order = order;
                ProductOnly = productOnly;
                SpecialMission = specialMission;
                RequiredReadEpisodeIds = requiredReadEpisodeIds;
                ExtraConditions = extraConditions;
                EpisodeIdOverride = episodeIdOverride;
            }

            public string EpisodeName { get; }
            public int Order { get; }
            public bool ProductOnly { get; }
            public GameRule.SpecialMission.MissionType SpecialMission { get; }
            public IReadOnlyList<string> RequiredReadEpisodeIds { get; }
            public IReadOnlyList<IAdvUnlockCondition> ExtraConditions { get; }
            private string EpisodeIdOverride { get; }

            /// <summary>
            /// With a null or empty override, the id is built from the patron and the episode name.
            /// Otherwise the override string alone is used, whatever patron is passed.
            /// </summary>
            public EpisodeId GetEpisodeId(BaseSystem.Patron patron)
            {
                return string.IsNullOrEmpty(EpisodeIdOverride)
                    ? new EpisodeId(patron, EpisodeName)
                    : new EpisodeId(EpisodeIdOverride);
            }
        }
    }
}
