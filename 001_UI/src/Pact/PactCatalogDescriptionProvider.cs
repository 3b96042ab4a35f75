/*
 * Builds a pact's catalog description without a running game. It creates the pact through a shared
 * factory registry, using a one-off pool configuration and a context that holds nothing else. It
 * then asks the pact for its catalog presentation, with a PactCatalogDescriptionContext over the
 * same repository. The Try methods report failure as false with "-" or a null presentation, while
 * CreateDescription and CreatePresentation return placeholder values; each failure is logged once
 * per pact and stage.
 */
using Pact.MasterData;
using Pact.PactPoolHelpers;

namespace Pact
{
    public static class PactCatalogDescriptionProvider
    {
        /// <summary>
        /// Created once, when the class is first used, and shared by all calls.
        /// </summary>
        private static readonly PactEffectFactoryRegistry FACTORY_REGISTRY =
            PactEffectFactoryRegistry.CreateDefault();
        private const string CatalogPoolID = "Catalog";

        public static string CreateDescription(
            string pactID,
            PactMasterRepository repository)
        {
            if (TryCreateDescription(pactID, repository, out string description))
            {
                return description;
            }

            return PactBase.UnavailableDisplayValue;
        }

        public static bool TryCreateDescription(
            string pactID,
            PactMasterRepository repository,
            out string description)
        {
            if (TryCreatePresentation(pactID, repository, out PactDescriptionPresentation presentation))
            {
                description = presentation.DescriptionText;
                return true;
            }

            description = PactBase.UnavailableDisplayValue;
            return false;
        }

        public static PactDescriptionPresentation CreatePresentation(
            string pactID,
            PactMasterRepository repository)
        {
            if (TryCreatePresentation(pactID, repository, out PactDescriptionPresentation presentation))
            {
                return presentation;
            }

            // Fallback presentation: "-" as text with empty flavour, so callers of this method
            // never get null.
            return PactDescriptionPresentation.CreateText(
                PactBase.UnavailableDisplayValue,
                string.Empty);
        }

        public static bool TryCreatePresentation(
            string pactID,
            PactMasterRepository repository,
            out PactDescriptionPresentation presentation)
        {
            presentation = null;
            // A blank ID or a missing repository fails before any factory work; a null ID is
            // logged under "<unknown>".
            if (string.IsNullOrWhiteSpace(pactID) || repository == null)
            {
                PactDescriptionDiagnostics.LogFailureOnce(
                    pactID,
                    "CatalogProvider",
                    "PactID or PactMasterRepository is unavailable.");
                return false;
            }

            try
            {
                // This pool configuration exists only so a factory can construct the pact: its
                // candidate list holds just this pactID, and it carries the caller's repository
                // under the Catalog pool ID.
                PactPoolConfig config = new PactPoolConfig(
                    new System.Collections.Generic.List<BaseSystem.Patron>(),
                    new Items.ValueCountSettings.TagCount(
                        "None",
                        0),
                    3,
                    true,
                    true,
                    CatalogPoolID,
                    PactPoolExecuteType.Common,
                    0,
                    new[] { pactID },
                    repository,
                    false,
                    true
                );

                // Every dependency except the pool configuration is null; an exception thrown
                // while constructing the pact is caught below and logged under FactoryCreate.
                PactEffectFactoryContext context = new PactEffectFactoryContext(
                    null,
                    null,
                    config,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null
                );

                if (FACTORY_REGISTRY.TryCreate(
                        pactID,
                        context,
                        out PactBase pact) == false)
                {
                    PactDescriptionDiagnostics.LogFailureOnce(
                        pactID,
                        "FactoryRegistration",
                        "No Pact factory is registered for this PactID.");
                    return false;
                }

                PactCatalogDescriptionContext descriptionContext =
                    new PactCatalogDescriptionContext(repository);
                // Failures inside the pact's own catalog generation are caught and logged by the
                // pact itself, under CatalogDescription.
                return pact.TryGetCatalogDescriptionPresentation(
                    descriptionContext,
                    out presentation);
            }
            catch (System.Exception exception)
            {
                PactDescriptionDiagnostics.LogFailureOnce(
                    pactID,
                    "FactoryCreate",
                    exception);
                return false;
            }
        }
    }
}
