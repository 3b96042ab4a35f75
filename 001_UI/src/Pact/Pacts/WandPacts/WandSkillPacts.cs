/*
 * Presentation data for wand skills, plus the pacts that install harvestable-replacement skills
 * into a shared WandSkillExecutor. WandSkillPresentationSource keeps a pact ID, a name key and a
 * factory for the effect text. Each CreatePresentation call localizes the name and resolves table
 * links into an immutable WandSkillPresentation. The replace pacts follow a prepare, execute,
 * cancel sequence. PrepareEffectAsync runs the executor's prepare step, ExecuteEffect commits it
 * when prepared or otherwise runs the one-call setter, and CancelPreparedEffect discards a pending
 * preparation. Two subclasses only supply fixed lists of rock and gem targets.
 */
using Cysharp.Threading.Tasks;
using Harvestable;
using Pact.Pacts;
using R3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utility.Localization;

namespace Pact.Pacts.WandPacts
{
    public sealed class WandSkillPresentationSource
    {
        private readonly string _nameKey;
        private readonly Func<string> _effectBodyFactory;

        public WandSkillPresentationSource(
            string pactID,
            string nameKey,
            Func<string> effectBodyFactory)
        {
            // Blank or whitespace IDs and keys are rejected at construction, and a null factory
            // throws, so CreatePresentation can rely on all three.
            if (string.IsNullOrWhiteSpace(pactID))
                throw new ArgumentException(nameof(pactID));
            if (string.IsNullOrWhiteSpace(nameKey))
                throw new ArgumentException(nameof(nameKey));
            PactID = pactID;
            _nameKey = nameKey;
            _effectBodyFactory = effectBodyFactory ??
                throw new ArgumentNullException(nameof(effectBodyFactory));
        }

        public string PactID { get; }

        public WandSkillPresentation CreatePresentation()
        {
            // The factory is invoked on every call, so the effect text is built fresh each time. A
            // null body becomes an empty string before links are replaced.
            return new WandSkillPresentation(
                PactID,
                LocalizedTextGetter.GetPactData(_nameKey),
                Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(
                    _effectBodyFactory() ?? string.Empty));
        }
    }

    public sealed class WandSkillPresentation
    {
        public WandSkillPresentation(
            string pactID,
            string skillName,
            string effectDescription)
        {
            PactID = pactID;
            // A null name or description becomes an empty string, so these two properties never
            // return null; PactID is stored as given.
            SkillName = skillName ?? string.Empty;
            EffectDescription = effectDescription ?? string.Empty;
        }

        public string PactID { get; }
        public string SkillName { get; }
        public string EffectDescription { get; }
    }

    public class WandSkillHarvestableReplacePactBase : WandSkillPactBase
    {
        private readonly string _prefabAddress;
        private readonly HarvestableType _typeToReplace;
        private readonly WandSkillCostDefinition _costDefinition;
        /// <summary>
        /// True between a completed prepare and the following execute or cancel. It decides whether
        /// ExecuteEffect commits synchronously or runs the full async set.
        /// </summary>
        private bool _isPrepared;

        public WandSkillHarvestableReplacePactBase(
            string prefabAddress,
            HarvestableType typeToReplace,
            WandSkillCostDefinition costDefinition,
            WandSkillExecutor executor,
            PactProperty property) : base(executor, property)
        {
            _prefabAddress = prefabAddress;
            _typeToReplace = typeToReplace;
            _costDefinition = costDefinition;
        }

        public override async UniTask PrepareEffectAsync(CancellationToken cancellationToken)
        {
            // Any earlier preparation is discarded first, so two prepares in a row do not stack.
            CancelPreparedEffect();
            await executor.PrepareNewSkillReplaceAsync(cancellationToken, _prefabAddress, _typeToReplace);
            // The flag is set before the cancellation check. If cancellation arrives after the
            // prepare finished, _isPrepared is still true, and a later CancelPreparedEffect
            // releases the converter's prepared state.
            _isPrepared = true;
            cancellationToken.ThrowIfCancellationRequested();
        }

        public override async UniTask ExecuteEffect()
        {
            if (_isPrepared)
            {
                executor.CommitPreparedNewSkillReplace(CreateSkillPresentationSource(), _costDefinition);
                _isPrepared = false;
                return;
            }

            // On the unprepared path, the one-call setter prepares and commits together, bound to
            // the GameStateManager's destroy token. The setter itself cancels the preparation if
            // anything fails.
            var token = GameState.GameStateManager.Instance.GetCancellationTokenOnDestroy();
            await executor.SetNewSkillReplace(
                CreateSkillPresentationSource(),
                token,
                _prefabAddress,
                _typeToReplace,
                _costDefinition);
        }

        public override void CancelPreparedEffect()
        {
            // It does nothing unless this pact prepared, so otherwise the converter's prepared
            // state is left alone.
            if (!_isPrepared) return;
            executor.CancelPreparedSkillReplacement();
            _isPrepared = false;
        }

        protected override string CreateDescBody()
        {
            string bodyTemplate = LocalizedTextGetter.GetPactData("HarvestableReplaceD");
            // _typeToReplace is the type handed to the executor as the type to put, and its
            // localized name fills <HarvestPoint>.
            string target = LocalizedTextGetter.GetHarvestableData(_typeToReplace);
            return bodyTemplate.Replace("<HarvestPoint>", target);
        }

        protected override string CreateDescCost()
        {
            return CreateDescCostCommon(_costDefinition);
        }
    }

    public class WandSkillReplaceRandom : WandSkillPactBase
    {
        private readonly IReadOnlyList<(HarvestableType type, string prefabAddress)> _targets;
        private readonly WandSkillCostDefinition _costDefinition;
        private bool _isPrepared;

        public WandSkillReplaceRandom(
            IReadOnlyList<(HarvestableType type, string prefabAddress)> targets,
            WandSkillCostDefinition costDefinition,
            WandSkillExecutor executor,
            PactProperty property) : base(executor, property)
        {
            _targets = targets;
            _costDefinition = costDefinition;
        }

        public override async UniTask PrepareEffectAsync(CancellationToken cancellationToken)
        {
            CancelPreparedEffect();
            await executor.PrepareNewSkillReplaceRandomAsync(cancellationToken, _targets);
            _isPrepared = true;
            cancellationToken.ThrowIfCancellationRequested();
        }

        public override async UniTask ExecuteEffect()
        {
            if (_isPrepared)
            {
                executor.CommitPreparedNewSkillReplaceRandom(CreateSkillPresentationSource(), _costDefinition);
                _isPrepared = false;
                return;
            }

            var token = GameState.GameStateManager.Instance.GetCancellationTokenOnDestroy();
            await executor.SetNewSkillReplaceRandom(CreateSkillPresentationSource(), token, _targets, _costDefinition);
        }

        public override void CancelPreparedEffect()
        {
            if (!_isPrepared) return;
            executor.CancelPreparedSkillReplacement();
            _isPrepared = false;
        }

        protected override string CreateDescBody()
        {
            string bodyTemplate = LocalizedTextGetter.GetPactData("WandSkilReplaceRandomD");
            // The localized names of all targets are joined with " / " in list order. For
            // WandSkillRandomGem this gives four names.
            string targets = string.Join(" / ", _targets.Select(t => LocalizedTextGetter.GetHarvestableData(t.type)));
            return bodyTemplate.Replace("<replace_targets>", targets);
        }

        protected override string CreateDescCost()
        {
            return CreateDescCostCommon(_costDefinition);
        }
    }

    public class WandSkillRandomRock : WandSkillReplaceRandom
    {
        /// <summary>
        /// The list is static and shared by every instance, and each prefab address is the same
        /// text as its enum member. These entries alone define the targets passed to the executor
        /// and the names in the description.
        /// </summary>
        static readonly List<(HarvestableType type, string prefabAddress)> TARGETS = new()
        {
                (HarvestableType.IronRock, "IronRock"),
                (HarvestableType.SulfurRock, "SulfurRock"),
                (HarvestableType.CinnabarRock, "CinnabarRock"),
                (HarvestableType.SaltRock, "SaltRock"),
                (HarvestableType.GoldRock, "GoldRock"),
        };

        public WandSkillRandomRock(WandSkillCostDefinition costDefinition,
            WandSkillExecutor executor, PactProperty property) : base(TARGETS, costDefinition, executor, property)
        {
        }
    }

    public class WandSkillRandomGem : WandSkillReplaceRandom
    {
        /// <summary>
        /// Four gem targets, shared across instances and passed on the same way as the rock list.
        /// </summary>
        static readonly List<(HarvestableType type, string prefabAddress)> TARGETS = new()
        {
                (HarvestableType.AmethystRock, "AmethystRock"),
                (HarvestableType.JadeRock, "JadeRock"),
                (HarvestableType.CobaltRock, "CobaltRock"),
                (HarvestableType.RubyRock, "RubyRock"),
        };

        public WandSkillRandomGem(WandSkillCostDefinition costDefinition,
                     WandSkillExecutor executor, PactProperty property) : base(TARGETS, costDefinition, executor, property)
        {
        }
    }
}
