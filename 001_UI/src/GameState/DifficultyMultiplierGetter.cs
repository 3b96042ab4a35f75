/*
 * Converts a difficulty into the float multiplier used to scale gameplay values. The difficulty is
 * first passed to BuildContentPolicy's availability check, and then a switch assigns one value per
 * tier.
 */
using BaseSystem;

namespace GameState
{
    
    public static class DifficultyMultiplierGetter
    {
        /// <summary>
        /// 難易度補正値を返します
        /// </summary>
        /// <param name="inDifficulty"></param>
        /// <returns></returns>
        public static float GetDifficultyMultiplier(Difficulty inDifficulty)
        {
            // The availability check runs before any lookup, so the switch below only sees
            // difficulties that got past it.
            BuildContentPolicy.ThrowIfDifficultyUnavailable(inDifficulty);

            // Any difficulty that has no case below keeps this starting value of 1.0.
            float value = 1.0f;     // 補正値

            // The Inferno tiers take the value of Hell3, the closest tier with its own value.
            switch (inDifficulty)
            {
                // The multiplier rises by exactly 1 per tier in enum order, so Associate gives
                // 2.0, Takeover gives 5.0 and Hell2 gives 7.0.
                case Difficulty.NewCustomer:
                    value = 1.0f;
                    break;
                case Difficulty.Associate:
                    value = 2.0f;
                    break;
                case Difficulty.BusinessPartner:
                    value = 3.0f;
                    break;
                case Difficulty.Invested:
                    value = 4.0f;
                    break;
                case Difficulty.Takeover:
                    value = 5.0f;
                    break;
                case Difficulty.Hell1:
                    value = 6.0f;
                    break;
                case Difficulty.Hell2:
                    value = 7.0f;
                    break;
                case Difficulty.Hell3:
                case Difficulty.Inferno1:
                case Difficulty.Inferno2:
                case Difficulty.Inferno3:
                    value = 8.0f;
                    break;
            }

            return value;
        }
    }
}
