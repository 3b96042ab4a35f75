/*
 * Base for pacts: it wraps a shared property object (master values, localized keys, sprite) and a
 * usage record, and builds the pact's description in one of two modes. In runtime mode,
 * GetDescription and CreateDescriptionPresentation call the subclass generators directly. In
 * catalog mode, TryGetCatalogDescriptionPresentation raises a flag and stores a context for the
 * length of the call, then restores both afterwards. Subclasses fetch each placeholder through
 * GetRuntimeDescriptionValue or GetContextualDescriptionValue, which read that flag, so one
 * generator serves both modes. PactNameFormatter turns a localized name into the display name that
 * GetName returns.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Pact
{
    public abstract class PactBase
    {
        private readonly PactProperty _property;
        /// <summary>
        /// Starts as zero uses, unlocked, and zero on-start applications; the methods below change
        /// this record in place.
        /// </summary>
        private readonly PactUsage _usage;
        private string _description;
        private bool _isSpriteLoaded;
        /// <summary>
        /// Catalog-mode flag and context; these differ from their defaults only inside
        /// TryGetCatalogDescriptionPresentation, and the description value helpers read them.
        /// </summary>
        private bool _isGeneratingCatalogDescription;
        private PactCatalogDescriptionContext _catalogDescriptionContext;
        private bool _isGeneratedDescription;

        protected abstract string GenerateDescription();

        public const string UnavailableDisplayValue = "-";

        protected PactBase(PactProperty property)
        {
            _property = property;
            _usage = new PactUsage(
                UsedCount: 0,
                IsUnlocked: true,
                OnStartApplyCount: 0
            );
        }

        /// <summary>
        /// The loaded flag is set only after the await completes, so a cancelled or failing load
        /// leaves it false and the next call tries again; once loaded, later calls return at once.
        /// </summary>
        public async UniTask LoadSpriteAsync(CancellationToken ct)
        {
            if (_isSpriteLoaded)
            {
                return;
            }

            await _property.LoadSpriteAsync(ct);
            _isSpriteLoaded = true;
        }

        public void UnloadSprite()
        {
            // Releases the sprite only when this instance loaded it, so a repeated call does
            // nothing.
            if (_isSpriteLoaded == false)
            {
                return;
            }

            _property.UnLoadSprite();
            _isSpriteLoaded = false;
        }

        public void SetUnlocked(bool isUnlocked)
        {
            _usage.IsUnlocked = isUnlocked;
        }

        public bool IsUnlocked => _usage.IsUnlocked;

        public void AddUsedCount(int count = 1)
        {
            _usage.UsedCount += count;
        }

        public int UsedCount => _usage.UsedCount;

        public void SetOnStartApplyCount(int count)
        {
            _usage.OnStartApplyCount += count;
        }

        public int OnStartApplyCount => _usage.OnStartApplyCount;

        public BaseSystem.Patron GetPatron()
        {
            return _property.Patron;
        }

        public bool IsReusable()
        {
            return _property.Reusable;
        }

        public string GetName()
        {
            // Display name: the localized name, wrapped in the wand-skill format when the ID is in
            // PactNameFormatter's set; GetLocalizedName below returns the bare localized name
            // instead.
            string localizedName = Utility.Localization.LocalizedTextGetter.GetPactData(_property.nameKey);
            return PactNameFormatter.FormatDisplayName(GetPactID(), localizedName);
        }

        protected string GetLocalizedName()
        {
            return Utility.Localization.LocalizedTextGetter.GetPactData(_property.nameKey);
        }

        public string GetNameKey()
        {
            return _property.nameKey;
        }

        public string GetPactID()
        {
            return _property.PactID;
        }

        /// <summary>
        /// Overwrites the property's ID, keys, reusable flag, patron, sprite address and rarity
        /// with master values, which changes what GetName, GetFlavourText and the getters return
        /// afterwards.
        /// </summary>
        public void ApplyMasterProperty(Pact.MasterData.PactPropertyDefinition definition)
        {
            _property.ApplyMasterValues(
                definition.PactID,
                definition.NameKey,
                definition.FlavourKey,
                definition.Reusable,
                definition.Patron,
                definition.SpriteAddress,
                definition.Rarity
            );
        }

        public string GetDescription()
        {
            // Runs the subclass generator, then FormatDescription turns null into an empty string
            // and replaces table links with decorated links.
            return FormatDescription(GenerateDescription());
        }

        /// <summary>
        /// Declared template kind; CreateValidatedDescriptionPresentation throws unless the
        /// generated presentation carries this same kind, so overriding one of them without the
        /// other fails.
        /// </summary>
        public virtual PactDescriptionTemplateKind DescriptionTemplateKind =>
            PactDescriptionTemplateKind.DescOnlyText;

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        public virtual R3.Observable<R3.Unit> DescriptionPresentationInvalidated => null;

        /// <summary>
        /// Throws InvalidOperationException when the generator returns null or a mismatched
        /// template kind; nothing here catches it in runtime mode.
        /// </summary>
        public PactDescriptionPresentation CreateDescriptionPresentation()
        {
            return CreateValidatedDescriptionPresentation();
        }

        /// <summary>
        /// Default presentation: a text payload whose text equals the formatted description, plus
        /// the localized flavour text.
        /// </summary>
        protected virtual PactDescriptionPresentation GenerateDescriptionPresentation()
        {
            return PactDescriptionPresentation.CreateText(
                GetDescription(),
                GetFlavourText()
            );
        }

        /// <summary>
        /// Returns "-" instead of failing when no catalog description can be built.
        /// </summary>
        public string GetCatalogDescription()
        {
            if (TryGetCatalogDescription(out string description) == false)
            {
                return UnavailableDisplayValue;
            }

            return description;
        }

        public bool TryGetCatalogDescription(out string description)
        {
            // With a null context, catalog mode still applies, so both runtime-only and contextual
            // placeholders show "-".
            return TryGetCatalogDescription(null, out description);
        }

        public bool TryGetCatalogDescription(
            PactCatalogDescriptionContext context,
            out string description)
        {
            if (TryGetCatalogDescriptionPresentation(context, out PactDescriptionPresentation presentation))
            {
                description = presentation.DescriptionText;
                return true;
            }

            description = UnavailableDisplayValue;
            return false;
        }

        public bool TryGetCatalogDescriptionPresentation(
            PactCatalogDescriptionContext context,
            out PactDescriptionPresentation presentation)
        {
            presentation = null;
            // Saving the previous flag and context and restoring them in finally lets one catalog
            // request nest inside another, and keeps an exception from leaving this pact stuck in
            // catalog mode.
            bool previousGenerationState = _isGeneratingCatalogDescription;
            PactCatalogDescriptionContext previousContext = _catalogDescriptionContext;
            _isGeneratingCatalogDescription = true;
            _catalogDescriptionContext = context;

            try
            {
                presentation = CreateValidatedDescriptionPresentation();
                // A presentation whose description text is null, empty or whitespace counts as a
                // failure and is logged once per pact under CatalogDescription.
                if (presentation == null || string.IsNullOrWhiteSpace(presentation.DescriptionText))
                {
                    PactDescriptionDiagnostics.LogFailureOnce(
                        GetPactID(),
                        "CatalogDescription",
                        "GenerateDescriptionPresentation returned an empty value.");
                    presentation = null;
                    return false;
                }

                return true;
            }
            catch (System.Exception exception)
            {
                // Exceptions from the generator or the validation, template mismatches included,
                // are logged once per pact and stage; presentation stays null because it was
                // cleared before the try.
                PactDescriptionDiagnostics.LogFailureOnce(
                    GetPactID(),
                    "CatalogDescription",
                    exception);
                return false;
            }
            finally
            {
                _isGeneratingCatalogDescription = previousGenerationState;
                _catalogDescriptionContext = previousContext;
            }
        }

        protected bool TryGetCatalogDescriptionContext(
            out PactCatalogDescriptionContext context)
        {
            // Yields a context only during catalog generation; it is false in runtime mode and
            // also when the catalog call passed a null context.
            context = _isGeneratingCatalogDescription
                ? _catalogDescriptionContext
                : null;
            return context != null;
        }

        private PactDescriptionPresentation CreateValidatedDescriptionPresentation()
        {
            PactDescriptionPresentation presentation =
                GenerateDescriptionPresentation();
            if (presentation == null)
            {
                throw new System.InvalidOperationException(
                    "Pact description presentation is null.");
            }

            // Example: a subclass that declares DescRecipe but keeps the default generator gets a
            // DescOnlyText presentation, and this check throws.
            if (presentation.TemplateKind != DescriptionTemplateKind)
            {
                throw new System.InvalidOperationException(
                    $"Pact description template mismatch: declared={DescriptionTemplateKind}, " +
                    $"generated={presentation.TemplateKind}");
            }

            return presentation;
        }

        public virtual void OnOffered()
        {
        }

        protected string GetRuntimeDescriptionValue(
            string placeholderName,
            System.Func<string> valueFactory)
        {
            // In catalog mode the runtime factory is never run and the placeholder shows "-";
            // otherwise the factory runs under the error handling in EvaluateDescriptionValue.
            if (_isGeneratingCatalogDescription)
            {
                return UnavailableDisplayValue;
            }

            return EvaluateDescriptionValue(
                placeholderName,
                valueFactory,
                "runtime");
        }

        protected string GetContextualDescriptionValue(
            string placeholderName,
            System.Func<string> runtimeValueFactory,
            System.Func<PactCatalogDescriptionContext, string> catalogValueFactory)
        {
            // There are three outcomes. Runtime mode runs runtimeValueFactory. Catalog mode
            // without a context gives "-" without logging. Catalog mode with a context runs
            // catalogValueFactory on that context, and a null catalog factory is logged and gives
            // "-".
            if (_isGeneratingCatalogDescription == false)
            {
                return EvaluateDescriptionValue(
                    placeholderName,
                    runtimeValueFactory,
                    "runtime");
            }

            if (_catalogDescriptionContext == null)
            {
                return UnavailableDisplayValue;
            }

            if (catalogValueFactory == null)
            {
                PactDescriptionDiagnostics.LogFailureOnce(
                    GetPactID(),
                    placeholderName,
                    "The catalog description value factory is null.");
                return UnavailableDisplayValue;
            }

            return EvaluateDescriptionValue(
                placeholderName,
                () => catalogValueFactory(_catalogDescriptionContext),
                "catalog");
        }

        private string EvaluateDescriptionValue(
            string placeholderName,
            System.Func<string> valueFactory,
            string valueSource)
        {
            // A missing factory is logged once under this placeholder name; a null or whitespace
            // result counts as no value and becomes "-" without any log.
            if (valueFactory == null)
            {
                PactDescriptionDiagnostics.LogFailureOnce(
                    GetPactID(),
                    placeholderName,
                    $"The {valueSource} description value factory is null.");
                return UnavailableDisplayValue;
            }

            try
            {
                string value = valueFactory();
                return string.IsNullOrWhiteSpace(value)
                    ? UnavailableDisplayValue
                    : value;
            }
            catch (System.Exception exception)
            {
                PactDescriptionDiagnostics.LogFailureOnce(
                    GetPactID(),
                    placeholderName,
                    exception);
                return UnavailableDisplayValue;
            }
        }

        private string FormatDescription(string description)
        {
            // The unformatted text is kept in _description before link replacement.
            _description = description ?? string.Empty;
            return Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(_description, useLinkDecoration: true);
        }

        public string GetFlavourText()
        {
            // Flavour text gets the same decorated link replacement as the description.
            return Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(
                Utility.Localization.LocalizedTextGetter.GetPactData(_property.flavourKey),
                useLinkDecoration: true
            );
        }

        public UnityEngine.Sprite GetSprite()
        {
            return _property.Sprite;
        }

        public BaseSystem.Rarity GetRarity()
        {
            return _property.Rarity;
        }

        internal bool IsSpriteLoaded => _isSpriteLoaded;

        public virtual UniTask PrepareEffectAsync(CancellationToken cancellationToken)
        {
            // The default preparation only honours a token that is already cancelled, raising
            // OperationCanceledException; otherwise it completes at once.
            cancellationToken.ThrowIfCancellationRequested();
            return UniTask.CompletedTask;
        }

        public virtual void CancelPreparedEffect()
        {
        }

        public abstract UniTask ExecuteEffect();
    }

    public static class PactNameFormatter
    {
        /// <summary>
        /// Pact IDs whose display name is built from a localized format string; matching is
        /// ordinal, so case must match exactly.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> WAND_SKILL_PACT_IDS =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
                "WandDestroyGetChemical",
                "WandDestroyGetFuel",
                "WandDestroyGetSmelter",
                "WandDestroyRelicRepaymentTag4",
                "WandRandomGem",
                "WandRandomRock",
                "WandReplaceAmethyst",
                "WandReplaceCobalt",
                "WandReplaceCoinTree",
                "WandReplaceJade",
                "WandReplaceRuby"
            };

        private const string WandSkillPactNameFormatKey = "WandSkillPactNameFormat";
        private const string SkillNamePlaceholder = "<skill_name>";

        public static string GetDisplayName(string pactID, string nameKey)
        {
            string localizedName = Utility.Localization.LocalizedTextGetter.GetPactData(nameKey);
            return FormatDisplayName(pactID, localizedName);
        }

        public static string FormatDisplayName(string pactID, string localizedName)
        {
            // IDs outside the set return the localized name unchanged. For IDs in the set, every
            // "<skill_name>" in the localized WandSkillPactNameFormat text is replaced by the
            // localized name, with null treated as empty; for example, format "A <skill_name>"
            // with name "B" gives "A B".
            if (WAND_SKILL_PACT_IDS.Contains(pactID) == false)
            {
                return localizedName;
            }

            string format = Utility.Localization.LocalizedTextGetter.GetPactData(
                WandSkillPactNameFormatKey);
            return format.Replace(SkillNamePlaceholder, localizedName ?? string.Empty);
        }
    }
}
