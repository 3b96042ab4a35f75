/*
 * Evaluates per-episode ADV state for the office screen. A set of IAdvUnlockCondition types reads
 * save data to decide whether a condition holds and to build its display text.
 * AdvEpisodeRuntimeService combines the catalog, read-state store, priority provider and unlock
 * evaluator into a cached snapshot of AdvEpisodeRuntimeState values. EnsureFresh rebuilds that
 * snapshot lazily whenever a dirty flag is set: at construction, when the save accessor raises
 * AdvConditionSourceChanged, and when a debug switch changes. Queries then filter the snapshot for
 * the history list or pick the best unread, unlocked episode for a meeting.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using Pact;
using Unlocks;
using Utility.SaveData;

#nullable enable

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// Satisfied once the given episode of the given patron is marked read in save data.
    /// </summary>
    public sealed class AdvEpisodeReadUnlockCondition : IAdvUnlockCondition
    {
        private readonly EpisodeId _requiredEpisodeId;
        private readonly Patron _patron;

        public AdvEpisodeReadUnlockCondition(Patron patron, string episodeName)
            : this(patron, new EpisodeId(patron, episodeName))
        {
        }

        public AdvEpisodeReadUnlockCondition(Patron patron, EpisodeId requiredEpisodeId)
        {
            _patron = patron;
            _requiredEpisodeId = requiredEpisodeId;
        }

        public bool IsSatisfied()
        {
            return ZalraliaSaveDataAccessor.IsAdvEpisodeRead(_requiredEpisodeId.Value);
        }

        public string GetInlineDisplayText()
        {
            var patronName = Utility.Localization.LocalizedTextGetter.GetPatronName(_patron);
            // Title data is looked up with the episode id prefixed by an asterisk, so an id "X" is
            // looked up as "*X".
            var episodeTitle = Utility.Localization.LocalizedTextGetter.GetAdvTitleData(
                new System.Text.StringBuilder().Append("*").Append(_requiredEpisodeId.Value).ToString()
            );

            // The inline form is "[patron / title]", without the formatter wording that
            // GetDisplayText adds.
            return new System.Text.StringBuilder()
                .Append("[")
                .Append(patronName)
                .Append(" / ")
                .Append(episodeTitle)
                .Append("]")
                .ToString();
        }

        public string GetDisplayText()
        {
            var patronName = Utility.Localization.LocalizedTextGetter.GetPatronName(_patron);
            var episodeTitle = Utility.Localization.LocalizedTextGetter.GetAdvTitleData(
                new System.Text.StringBuilder().Append("*").Append(_requiredEpisodeId.Value).ToString()
            );
            var subject = new System.Text.StringBuilder()
                .Append(patronName)
                .Append(" / ")
                .Append(episodeTitle)
                .ToString();

            return AdvUnlockConditionFormatter.Format(
                "ReadAdv",
                subject
            );
        }
    }

    public sealed class AdvCurrencyUnlockCondition : IAdvUnlockCondition
    {
        private readonly Patron _patron;
        private readonly int _requiredAmount;

        public AdvCurrencyUnlockCondition(Patron patron, int requiredAmount)
        {
            _patron = patron;
            _requiredAmount = requiredAmount;
        }

        /// <summary>
        /// Converts a currency id to its patron through CurrencyRecord, so both constructors store
        /// a patron.
        /// </summary>
        public AdvCurrencyUnlockCondition(int currencyID, int requiredAmount)
        {
            _patron = CurrencyRecord.ToPatron(currencyID);
            _requiredAmount = requiredAmount;
        }

        public bool IsSatisfied()
        {
            // A zero or negative requirement is met without reading the balance.
            if (_requiredAmount <= 0)
            {
                return true;
            }

            return ZalraliaSaveDataAccessor.GetCurrencyBalance(_patron) >= _requiredAmount;
        }

        public string GetDisplayText()
        {
            var currencyID = CurrencyRecord.ToCurrencyID(_patron);
            var template = Utility.Localization.LocalizedTextGetter.GetMessageData("CurrencyTargetAndCurrent");
            var replacedText = Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(template);
            // Fills the placeholders of the message template. The current balance uses the
            // truncated number format, while the target uses the plain one.
            return replacedText
                .Replace("<sprite_icon>", CurrencyParams.GetSpriteString(currencyID))
                .Replace("<current_count>", Utility.StringFormatter.NumberFormatter.FormatTruncated(ZalraliaSaveDataAccessor.GetCurrencyBalance(_patron)))
                .Replace("<target_count>", Utility.StringFormatter.NumberFormatter.Format(_requiredAmount));
        }
    }

    public sealed class AdvSpecialMissionClearUnlockCondition : IAdvUnlockCondition
    {
        private readonly GameRule.SpecialMission.MissionType _missionType;

        public AdvSpecialMissionClearUnlockCondition(GameRule.SpecialMission.MissionType missionType)
        {
            _missionType = missionType;
        }

        public GameRule.SpecialMission.MissionType MissionType => _missionType;

        public bool IsSatisfied()
        {
            return ZalraliaSaveDataAccessor.IsSpecialMissionCleared(_missionType);
        }

        public string GetDisplayText()
        {
            // The mission name is looked up by the enum member's name.
            var missionName = Utility.Localization.LocalizedTextGetter.GetSpecialMissionData(_missionType.ToString());
            var template = Utility.Localization.LocalizedTextGetter.GetMessageData("ClearSpecialMission");
            return new System.Text.StringBuilder()
                .Append(Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(template))
                .Append(" : [")
                .Append(missionName)
                .Append("]")
                .ToString();
        }
    }

    public sealed class AdvTotalDefeatCountUnlockCondition : IAdvUnlockCondition
    {
        private readonly int _requiredCount;

        public AdvTotalDefeatCountUnlockCondition(int requiredCount)
        {
            _requiredCount = requiredCount;
        }

        public bool IsSatisfied()
        {
            // Compares against the total defeat count that AdvGameProgressRecorder raises on ADV
            // losses.
            return ZalraliaSaveDataAccessor.GetAdvDefeatCount() >= _requiredCount;
        }

        public string GetDisplayText() => string.Empty;
    }

    public sealed class AdvTutorialCompletedUnlockCondition : IAdvUnlockCondition
    {
        public bool IsSatisfied()
        {
            return ZalraliaSaveDataAccessor.GetIsTutorialEnd();
        }

        public string GetDisplayText() => string.Empty;
    }

    public sealed class AdvReckoningClearUnlockCondition : IAdvUnlockCondition
    {
        public bool IsSatisfied()
        {
            return ZalraliaSaveDataAccessor.HasClearedReckoning();
        }

        public string GetDisplayText()
        {
            return Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(
                Utility.Localization.LocalizedTextGetter.GetMessageData("ClearReckoning")
            );
        }
    }

    /// <summary>
    /// ADVエピソード単位の解放条件、読了状態、履歴表示判定をまとめた唯一の判定窓口。
    /// </summary>
    public sealed class AdvEpisodeRuntimeService : IDisposable
    {
        private readonly CachedEpisodeCatalog _catalog;
        private readonly IEpisodeStateStore _stateStore;
        private readonly TableEpisodePriorityProvider _priorityProvider;
        private readonly AdvUnlockEvaluator _unlockEvaluator;
        /// <summary>
        /// Maps episode id to computed state, and is valid only while _isDirty is false.
        /// </summary>
        private readonly Dictionary<EpisodeId, AdvEpisodeRuntimeState> _snapshot = new();

        /// <summary>
        /// Debug view mode: shows every available non-hidden episode in history and passes the flag
        /// to condition text and RevealLockedTitle.
        /// </summary>
        private bool _debugShowAllUnlockConditions;
        /// <summary>
        /// Null means normal evaluation. True or false overrides the unlocked state of every
        /// available episode.
        /// </summary>
        private bool? _debugForceUnlocked;
        /// <summary>
        /// Starts true so the first query builds the snapshot.
        /// </summary>
        private bool _isDirty = true;

        public event Action? Changed;

        public AdvEpisodeRuntimeService(
            CachedEpisodeCatalog catalog,
            IEpisodeStateStore stateStore,
            TableEpisodePriorityProvider priorityProvider,
            AdvUnlockEvaluator unlockEvaluator
        )
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
            _priorityProvider = priorityProvider ?? throw new ArgumentNullException(nameof(priorityProvider));
            _unlockEvaluator = unlockEvaluator ?? throw new ArgumentNullException(nameof(unlockEvaluator));
            // The service subscribes to a static event, so Dispose must be called to unsubscribe.
            // Otherwise the event keeps the service alive and keeps calling it.
            ZalraliaSaveDataAccessor.AdvConditionSourceChanged += MarkDirtyAndNotify;
        }

        public void Dispose()
        {
            ZalraliaSaveDataAccessor.AdvConditionSourceChanged -= MarkDirtyAndNotify;
        }

        /// <summary>
        /// Only flags the snapshot and notifies listeners; the rebuild waits for the next query.
        /// </summary>
        public void MarkDirtyAndNotify()
        {
            _isDirty = true;
            Changed?.Invoke();
        }

        public void DebugViewAllUnlockConditions()
        {
            _debugShowAllUnlockConditions = true;
            // Viewing conditions also forces every episode locked, so each one shows its condition
            // text instead of opening.
            _debugForceUnlocked = false;
            MarkDirtyAndNotify();
        }

        public bool DebugToggleAllEpisodeUnlock()
        {
            // Null or false becomes true, and true becomes false, so the first toggle unlocks
            // everything.
            return DebugSetAllEpisodeUnlock(_debugForceUnlocked != true);
        }

        public bool DebugSetAllEpisodeUnlock(bool unlocked)
        {
            // An explicit unlock setting leaves condition-view mode.
            _debugShowAllUnlockConditions = false;
            _debugForceUnlocked = unlocked;
            MarkDirtyAndNotify();
            return unlocked;
        }

        public IReadOnlyList<AdvEpisodeRuntimeState> GetByPatron(Patron patron)
        {
            EnsureFresh();

            var episodes = _catalog.GetByPatron(patron);
            var result = new List<AdvEpisodeRuntimeState>(episodes.Count);
            for (var i = 0; i < episodes.Count; i++)
            {
                // Keeps catalog order and drops episodes that are hidden from history or missing
                // from the snapshot.
                if (_snapshot.TryGetValue(episodes[i].episodeId, out var state) && state.ShowInHistory)
                {
                    result.Add(state);
                }
            }

            return result;
        }

        public bool TryGetState(EpisodeId episodeId, out AdvEpisodeRuntimeState state)
        {
            EnsureFresh();
            return _snapshot.TryGetValue(episodeId, out state);
        }

        public bool TryGetNextMeetingEpisode(Patron patron, out AdvEpisodeRuntimeState state)
        {
            EnsureFresh();
            state = default;

            var episodes = _catalog.GetByPatron(patron);
            var found = false;

            for (var i = 0; i < episodes.Count; i++)
            {
                var episodeId = episodes[i].episodeId;
                if (!_snapshot.TryGetValue(episodeId, out var candidate) || !candidate.IsMeetingCandidate)
                {
                    continue;
                }

                // The !found check keeps IsBetterCandidate from being asked to compare against the
                // default state.
                if (!found || IsBetterCandidate(candidate.Definition, state.Definition))
                {
                    state = candidate;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Writes read state through the store only. This method does not set _isDirty, so the
        /// snapshot's IsRead changes only after the next rebuild, such as when save data raises
        /// AdvConditionSourceChanged.
        /// </summary>
        public void MarkRead(EpisodeId episodeId)
        {
            _stateStore.SetRead(episodeId, true);
        }

        public void MarkUnread(EpisodeId episodeId)
        {
            _stateStore.SetRead(episodeId, false);
        }

        public void EnsureFresh()
        {
            if (!_isDirty)
            {
                return;
            }

            // Two passes are needed because the history visibility of sequential episodes depends
            // on the unlocked state of their siblings. Every unlocked value must exist before any
            // state is built.
            _snapshot.Clear();
            var episodes = _catalog.GetAll();
            var unlockedByEpisode = new Dictionary<EpisodeId, bool>(episodes.Count);
            var readByEpisode = new Dictionary<EpisodeId, bool>(episodes.Count);
            var conditionTextByEpisode = new Dictionary<EpisodeId, string>(episodes.Count);

            for (var i = 0; i < episodes.Count; i++)
            {
                var definition = episodes[i];
                // Episodes excluded from this build are treated as locked and get no condition
                // text.
                var isAvailable = IsAvailableInBuild(definition);
                var isUnlocked = isAvailable && ResolveUnlocked(definition);
                var isRead = _stateStore.IsRead(definition.episodeId);
                var conditionText = isAvailable
                    ? _unlockEvaluator.GetConditionText(definition, _debugShowAllUnlockConditions)
                    : string.Empty;

                unlockedByEpisode[definition.episodeId] = isUnlocked;
                readByEpisode[definition.episodeId] = isRead;
                conditionTextByEpisode[definition.episodeId] = conditionText;
            }

            for (var i = 0; i < episodes.Count; i++)
            {
                var definition = episodes[i];
                var isUnlocked = unlockedByEpisode[definition.episodeId];
                var isRead = readByEpisode[definition.episodeId];
                var conditionText = conditionTextByEpisode[definition.episodeId];
                var showInHistory = ShouldShowInHistory(definition, unlockedByEpisode);
                _snapshot[definition.episodeId] = new AdvEpisodeRuntimeState(
                    definition,
                    isUnlocked,
                    isRead,
                    conditionText,
                    showInHistory,
                    _debugShowAllUnlockConditions
                );
            }

            // Cleared only after every state is stored. An exception above leaves the service
            // dirty, so the next call retries.
            _isDirty = false;
        }

        private bool ResolveUnlocked(EpisodeDefinition definition)
        {
            // A debug override replaces the evaluator for every available episode.
            if (_debugForceUnlocked.HasValue)
            {
                return _debugForceUnlocked.Value;
            }

            return _unlockEvaluator.IsUnlocked(definition);
        }

        private static bool IsAvailableInBuild(EpisodeDefinition? definition)
        {
            if (definition == null)
            {
                return false;
            }

            // Product-only episodes are available only when ProductMode.IsProduct is set; all
            // other episodes are always available.
            if (definition.isProductOnly)
            {
                return ProductMode.IsProduct;
            }

            return true;
        }

        private bool ShouldShowInHistory(EpisodeDefinition definition, IReadOnlyDictionary<EpisodeId, bool> unlockedByEpisode)
        {
            // The order of checks matters: build availability first, then debug view, then
            // sequential order, then visibility conditions, then plain unlock state.
            if (!IsAvailableInBuild(definition))
            {
                return false;
            }

            if (_debugShowAllUnlockConditions)
            {
                return !definition.isHiddenEpisode;
            }

            if (definition.hasSequentialOrder)
            {
                return ShouldShowSequentialEpisode(definition, unlockedByEpisode);
            }

            if (definition.historyVisibilityConditions.Count > 0)
            {
                // Visible when unlocked or, while still locked, when every visibility condition
                // holds.
                return unlockedByEpisode[definition.episodeId] ||
                       AreVisibilityConditionsSatisfied(definition);
            }

            return unlockedByEpisode[definition.episodeId];
        }

        private bool ShouldShowSequentialEpisode(
            EpisodeDefinition definition,
            IReadOnlyDictionary<EpisodeId, bool> unlockedByEpisode
        )
        {
            // Reveals the unlocked part of a patron's sequential chain plus one step beyond it.
            // With order keys 1, 2 and 3: none unlocked gives current 0, so only key 1 shows. With
            // key 1 unlocked, current is 1 and keys 1 and 2 show. Key 3 stays hidden until key 2
            // is unlocked.
            var episodes = _catalog.GetByPatron(definition.characterId);
            var minOrderKey = int.MaxValue;
            var maxUnlockedOrderKey = int.MinValue;

            for (var i = 0; i < episodes.Count; i++)
            {
                var candidate = episodes[i];
                // Only available episodes in the sequential chain count toward the bounds.
                if (!candidate.hasSequentialOrder || !IsAvailableInBuild(candidate))
                {
                    continue;
                }

                if (candidate.orderKey < minOrderKey)
                {
                    minOrderKey = candidate.orderKey;
                }

                if (unlockedByEpisode.TryGetValue(candidate.episodeId, out var unlocked) && unlocked &&
                    candidate.orderKey > maxUnlockedOrderKey)
                {
                    maxUnlockedOrderKey = candidate.orderKey;
                }
            }

            // No sequential episode is available for this patron, so nothing is shown.
            if (minOrderKey == int.MaxValue)
            {
                return false;
            }

            var currentOrderKey = maxUnlockedOrderKey == int.MinValue
                ? minOrderKey - 1
                : maxUnlockedOrderKey;
            return definition.orderKey <= currentOrderKey + 1;
        }

        private static bool AreVisibilityConditionsSatisfied(EpisodeDefinition definition)
        {
            var conditions = definition.historyVisibilityConditions;
            // An empty or null list counts as not satisfied, unlike the usual all-of rule for an
            // empty set.
            if (conditions == null || conditions.Count <= 0)
            {
                return false;
            }

            for (var i = 0; i < conditions.Count; i++)
            {
                if (!conditions[i].IsSatisfied())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ranks by higher priority first, then lower order key, then ordinal smaller id, so the
        /// same data always yields the same choice.
        /// </summary>
        private bool IsBetterCandidate(EpisodeDefinition candidate, EpisodeDefinition? currentBest)
        {
            if (currentBest == null)
            {
                return true;
            }

            var candidatePriority = _priorityProvider.GetPriority(candidate);
            var currentPriority = _priorityProvider.GetPriority(currentBest);
            if (candidatePriority != currentPriority)
            {
                return candidatePriority > currentPriority;
            }

            if (candidate.orderKey != currentBest.orderKey)
            {
                return candidate.orderKey < currentBest.orderKey;
            }

            return string.CompareOrdinal(candidate.episodeId.Value, currentBest.episodeId.Value) < 0;
        }
    }

    public readonly struct AdvEpisodeRuntimeState
    {
        public readonly EpisodeDefinition Definition;
        public readonly bool IsUnlocked;
        public readonly bool IsRead;
        public readonly bool ShowInHistory;
        public readonly bool IsMeetingCandidate;
        /// <summary>
        /// Set from the debug view flag when the snapshot is built.
        /// </summary>
        public readonly bool RevealLockedTitle;
        public readonly string ConditionText;

        public AdvEpisodeRuntimeState(
            EpisodeDefinition definition,
            bool isUnlocked,
            bool isRead,
            string? conditionText,
            bool showInHistory,
            bool revealLockedTitle = false)
        {
            Definition = definition;
            IsUnlocked = isUnlocked;
            IsRead = isRead;
            ConditionText = conditionText;
            // A null definition forces both derived flags to false.
            ShowInHistory = definition != null && showInHistory;
            RevealLockedTitle = revealLockedTitle;
            // A meeting candidate is unlocked, unread and not excluded from meetings.
            IsMeetingCandidate = definition != null && isUnlocked && !isRead && !definition.isMeetingExcluded;
        }
    }
}
