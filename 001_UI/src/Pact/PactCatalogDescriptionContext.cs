/*
 * Supplies the lookups a pact generator may need while building a catalog description outside a
 * running game. These are recipe definitions from the static recipe database and the display name
 * of the fixed SkipChoosePact entry in the repository passed to the constructor.
 */
using System;
using Items.Craft;
using Pact.MasterData;

namespace Pact
{
    public sealed class PactCatalogDescriptionContext
    {
        private readonly PactMasterRepository _pactMasterRepository;

        public PactCatalogDescriptionContext(
            PactMasterRepository pactMasterRepository)
        {
            _pactMasterRepository = pactMasterRepository
                ?? throw new ArgumentNullException(nameof(pactMasterRepository));
        }

        public RecipeDefinition GetRequiredRecipeDefinition(
            string recipeID)
        {
            // Reads the static recipe database; the repository plays no part here.
            return RecipeDatabase.GetRequiredDefinition(recipeID);
        }

        public string GetDefaultAlwaysPactName()
        {
            // A repository without SkipChoosePact throws; inside GetContextualDescriptionValue,
            // that exception is logged once and the placeholder shows "-".
            if (_pactMasterRepository.TryGetProperty(
                    "SkipChoosePact",
                    out PactPropertyDefinition definition) == false)
            {
                throw new InvalidOperationException(
                    "Default AlwaysPact is not found in Pact master: " +
                    "SkipChoosePact");
            }

            return PactNameFormatter.GetDisplayName(
                definition.PactID,
                definition.NameKey);
        }
    }
}
