/*
 * Chooses offer and roll voice lines for the pact screen. PlayOfferByHighestRarity scans the
 * offered pacts, folds their rarities through GetHigherRarity to find the highest, and passes the
 * matching ID array to ZalraliaSceneManager.PlayVoiceRandom. Nothing plays for a null pool or when
 * no pact yields a usable rarity. PlayRoll always uses the roll array.
 */
using Pact;

namespace Sounds
{
    public static class PactVoicePlayer
    {
        /// <summary>
        /// Also used for any rarity that GetOfferVoiceIds does not match by name.
        /// </summary>
        private static readonly string[] NormalOfferVoiceIds =
        {
            "lazy020",
            "lazy021",
            "lazy022",
            "lazy023",
            "lazy024"
        };

        private static readonly string[] RareOfferVoiceIds =
        {
            "lazy025",
            "lazy026"
        };

        private static readonly string[] EpicOfferVoiceIds =
        {
            "lazy027",
            "lazy028"
        };

        private static readonly string[] LegendaryOfferVoiceIds =
        {
            "lazy029",
            "lazy030"
        };

        private static readonly string[] RollVoiceIds =
        {
            "lazy031",
            "lazy032",
            "lazy033",
            "lazy034",
            "lazy035"
        };

        public static void PlayOfferByHighestRarity(PactPool pactPool)
        {
            if (pactPool == null) return;

            var highestRarity = GetHighestRarity(pactPool);
            if (!highestRarity.HasValue) return;

            global::Scene.ZalraliaSceneManager.PlayVoiceRandom(GetOfferVoiceIds(highestRarity.Value));
        }

        public static void PlayRoll()
        {
            global::Scene.ZalraliaSceneManager.PlayVoiceRandom(RollVoiceIds);
        }

        private static BaseSystem.Rarity? GetHighestRarity(PactPool pactPool)
        {
            BaseSystem.Rarity? highestRarity = null;

            // Covers indices 0 to ChoiceCount - 1; GetHigherRarity skips a null pact at any index.
            for (int i = 0; i < pactPool.ChoiceCount; i++)
            {
                highestRarity = GetHigherRarity(highestRarity, pactPool.GetChosenPact(i));
            }

            // The always-available pact counts only when it can be chosen.
            if (pactPool.CanChooseAlwaysPact)
            {
                highestRarity = GetHigherRarity(highestRarity, pactPool.AlwaysPact);
            }

            return highestRarity;
        }

        private static BaseSystem.Rarity? GetHigherRarity(BaseSystem.Rarity? current, PactBase pact)
        {
            if (pact == null) return current;

            var rarity = pact.GetRarity();
            // Skip and Num never count as a rarity here, so they can never become the highest.
            if (rarity == BaseSystem.Rarity.Skip || rarity == BaseSystem.Rarity.Num)
            {
                return current;
            }

            // Compares by enum order, so whichever rarity is declared later in BaseSystem.Rarity
            // wins; a tie keeps the current value.
            if (!current.HasValue || rarity > current.Value)
            {
                return rarity;
            }

            return current;
        }

        private static string[] GetOfferVoiceIds(BaseSystem.Rarity rarity)
        {
            // Any rarity other than Rare, Epic or Legendary uses the normal list.
            return rarity switch
            {
                BaseSystem.Rarity.Rare => RareOfferVoiceIds,
                BaseSystem.Rarity.Epic => EpicOfferVoiceIds,
                BaseSystem.Rarity.Legendary => LegendaryOfferVoiceIds,
                _ => NormalOfferVoiceIds
            };
        }
    }
}
