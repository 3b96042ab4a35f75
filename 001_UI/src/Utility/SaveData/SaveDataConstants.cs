/*
 * Declares save data enums for encyclopedia categories, for how pact history is displayed, and for
 * whether user-created company names follow the locale default, are prohibited or are allowed.
 */
using Telemetry;
using Utility;
using Utility.ZALRALIAApp;
using ES3Internal;
using Unlocks;
using Unlocks.Perks;
using ES3Types;

namespace Utility.SaveData
{
    internal enum EncyclopediaCategory
    {
        Pact,
        Fam,
        Item,
        Buff,
        Biome,
        UniqueObject,
        Harvestable,
        Tax
    }

    public enum PactHistoryDisplayMode
    {
        Normal,
        Overview
    }

    public enum UserCreatedCompanyNamePreference
    {
        FollowLocaleDefault,
        Prohibit,
        Allow
    }
}
