/*
 * Picks and plays random voice lines for summoning and collecting, passing the chosen voice id to
 * ZalraliaSceneManager.PlayVoice. The kind of fam or item decides how many ids the random draw
 * covers, and small switch tables map each drawn index to an id.
 */
using Fams;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Scene;

namespace Sounds
{
    public static class FamObjectVoicePlayer
    {
        public const int SummonDragVoiceThreshold = 5;

        public static void PlaySummon(MapObject mapObject)
        {
            if (mapObject is not FamObject famObject)
            {
                return;
            }

            PlaySummon(famObject.GetFamType());
        }

        public static void PlaySummon(EditIfFamAdd.FamType famType)
        {
            // Random.Range with int bounds excludes the upper bound, so fam types that pass the
            // check draw 0 to 8 and can get all nine summon ids, while the rest draw 0 to 3 and
            // get only lazy042 to lazy045.
            int randomCount = ShouldIncludeSummonFamVoices(famType) ? 9 : 4;
            int randomIndex = UnityEngine.Random.Range(0, randomCount);
            ZalraliaSceneManager.PlayVoice(GetSummonVoiceId(randomIndex));
        }

        public static void PlaySummonDrag()
        {
            ZalraliaSceneManager.PlayVoice("lazy051");
        }

        public static void PlayCollect(string itemID)
        {
            if (string.IsNullOrEmpty(itemID))
            {
                return;
            }

            // Conveyor items are checked before character fam items, so an id found in both sets
            // gets the factory lines.
            if (FamTypes.CONVEYOR_CATALYSTS.Contains(itemID))
            {
                // An index of 0 to 3 selects lazy052, lazy053, lazy054 or lazy058.
                int randomFactoryIndex = UnityEngine.Random.Range(0, 4);
                ZalraliaSceneManager.PlayVoice(GetCollectFactoryVoiceId(randomFactoryIndex));
                return;
            }

            if (FamTypes.CHARACTER_FAM_CATALYSTS.Contains(itemID))
            {
                // An index of 0 to 5 covers lazy052 to lazy057.
                int randomFamIndex = UnityEngine.Random.Range(0, 6);
                ZalraliaSceneManager.PlayVoice(GetCollectFamVoiceId(randomFamIndex));
                return;
            }

            // Any other item draws 0 to 2 and gets one of the common lines lazy052 to lazy054.
            int randomCommonIndex = UnityEngine.Random.Range(0, 3);
            ZalraliaSceneManager.PlayVoice(GetCollectCommonVoiceId(randomCommonIndex));
        }

        private static bool ShouldIncludeSummonFamVoices(FamObject famObject)
        {
            if (famObject is not FactoryFamObject)
            {
                return true;
            }

            return ShouldIncludeSummonFamVoices(famObject.GetFamType());
        }

        private static bool ShouldIncludeSummonFamVoices(EditIfFamAdd.FamType famType)
        {
            // A fam type with no catalyst item is given the full summon set.
            if (!FamTypes.FAM_CATALYST.TryGetValue(famType, out string itemID))
            {
                return true;
            }

            // Only types whose catalyst item is a conveyor item are limited to the first four
            // summon lines.
            return !FamTypes.CONVEYOR_CATALYSTS.Contains(itemID);
        }

        private static string GetSummonVoiceId(int randomIndex)
        {
            // Index 8 and any value outside 0 to 7 fall to the default arm.
            return randomIndex switch
            {
                0 => "lazy042",
                1 => "lazy043",
                2 => "lazy044",
                3 => "lazy045",
                4 => "lazy046",
                5 => "lazy047",
                6 => "lazy048",
                7 => "lazy049",
                _ => "lazy050"
            };
        }

        private static string GetCollectCommonVoiceId(int randomIndex)
        {
            return randomIndex switch
            {
                0 => "lazy052",
                1 => "lazy053",
                _ => "lazy054"
            };
        }

        private static string GetCollectFamVoiceId(int randomIndex)
        {
            return randomIndex switch
            {
                0 => "lazy052",
                1 => "lazy053",
                2 => "lazy054",
                3 => "lazy055",
                4 => "lazy056",
                _ => "lazy057"
            };
        }

        private static string GetCollectFactoryVoiceId(int randomIndex)
        {
            return randomIndex switch
            {
                0 => "lazy052",
                1 => "lazy053",
                2 => "lazy054",
                _ => "lazy058"
            };
        }
    }
}
