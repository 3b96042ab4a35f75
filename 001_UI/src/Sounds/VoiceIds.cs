/*
 * Voice clip IDs grouped by situation. Fields with a numeric suffix form sets of variants for one
 * situation, and the ID strings increase in the same order as the fields are declared.
 */
namespace Sounds
{
    /// <summary>
    /// ボイスIDの定数。
    /// </summary>
    public static class VoiceIds
    {
        /// <summary>
        /// Title screen voice, the first ID in the sequence.
        /// </summary>
        public const string TitleCall = "lazy001";

        /// <summary>
        /// Office voices come in pairs, numbered 0 and 1, for each of the four moods Nohohon,
        /// Ogege, Evil and Normal.
        /// </summary>
        public const string OfficeNohohon0 = "lazy003";
        public const string OfficeNohohon1 = "lazy004";
        public const string OfficeOgege0 = "lazy005";
        public const string OfficeOgege1 = "lazy006";
        public const string OfficeEvil0 = "lazy007";
        public const string OfficeEvil1 = "lazy008";
        public const string OfficeNormal0 = "lazy009";
        public const string OfficeNormal1 = "lazy010";
        
        /// <summary>ゲーム開始確認でYesをクリックした時。</summary>
        public const string GameStartConfirm0 = "lazy011";
        /// <summary>
        /// Further variants for the same Yes-click start confirmation.
        /// </summary>
        public const string GameStartConfirm1 = "lazy012";
        public const string GameStartConfirm2 = "lazy013";
        /// <summary>
        /// Fall voices: sets 0 and 1 each split into a sky part and a landing part that share one
        /// base ID with _1 and _2 suffixes, while set 2 has only a sky clip.
        /// </summary>
        public const string GameStartFallSky0 = "lazy014_1";
        public const string GameStartFallLanding0 = "lazy014_2";
        public const string GameStartFallSky1 = "lazy015_1";
        public const string GameStartFallLanding1 = "lazy015_2";
        public const string GameStartFallSky2 = "lazy016";
        /// <summary>
        /// Three variants for the expected-fall line.
        /// </summary>
        public const string GameStartFallExpected0 = "lazy017";
        public const string GameStartFallExpected1 = "lazy018";
        public const string GameStartFallExpected2 = "lazy019";

        /// <summary>
        /// Pact offer voices: five common variants, then rarer tiers. Rare variants are numbered 1
        /// and 2, while Epic and Legendary use 0 and 1.
        /// </summary>
        public const string PactOffer0 = "lazy020";
        public const string PactOffer1 = "lazy021";
        public const string PactOffer2 = "lazy022";
        public const string PactOffer3 = "lazy023";
        public const string PactOffer4 = "lazy024";
        public const string PactOfferRare1 = "lazy025";
        public const string PactOfferRare2 = "lazy026";
        public const string PactOfferEpic0 = "lazy027";
        public const string PactOfferEpic1 = "lazy028";
        public const string PactOfferLegendary0 = "lazy029";
        public const string PactOfferLegendary1 = "lazy030";
        /// <summary>
        /// Five variants for pact rolling.
        /// </summary>
        public const string PactRoll0 = "lazy031";
        public const string PactRoll1 = "lazy032";
        public const string PactRoll2 = "lazy033";
        public const string PactRoll3 = "lazy034";
        public const string PactRoll4 = "lazy035";

        /// <summary>
        /// Result screen voices, three each for a win and a loss.
        /// </summary>
        public const string ResultWin0 = "lazy036";
        public const string ResultWin1 = "lazy037";
        public const string ResultWin2 = "lazy038";
        public const string ResultLose0 = "lazy039";
        public const string ResultLose1 = "lazy040";
        public const string ResultLose2 = "lazy041";

        /// <summary>
        /// Summon voices split into general, fam and drag groups, with four, five and one variants
        /// respectively.
        /// </summary>
        public const string Summon0 = "lazy042";
        public const string Summon1 = "lazy043";
        public const string Summon2 = "lazy044";
        public const string Summon3 = "lazy045";
        public const string SummonFam0 = "lazy046";
        public const string SummonFam1 = "lazy047";
        public const string SummonFam2 = "lazy048";
        public const string SummonFam3 = "lazy049";
        public const string SummonFam4 = "lazy050";
        public const string SummonDrag0 = "lazy051";
        /// <summary>
        /// Collect voices for general, fam and factory pickups; the factory group has a single
        /// variant.
        /// </summary>
        public const string Collect0 = "lazy052";
        public const string Collect1 = "lazy053";
        public const string Collect2 = "lazy054";
        public const string CollectFam0 = "lazy055";
        public const string CollectFam1 = "lazy056";
        public const string CollectFam2 = "lazy057";
        public const string CollectFactory0 = "lazy058";
        /// <summary>
        /// Wand skill start and completion voices, three variants each.
        /// </summary>
        public const string WandSkillStart0 = "lazy059";
        public const string WandSkillStart1 = "lazy060";
        public const string WandSkillStart2 = "lazy061";
        public const string WandSkillComplete0 = "lazy062";
        public const string WandSkillComplete1 = "lazy063";
        public const string WandSkillComplete2 = "lazy064";
        /// <summary>
        /// Sleep start has three variants and sleep end has five.
        /// </summary>
        public const string SleepStart0 = "lazy065";
        public const string SleepStart1 = "lazy066";
        public const string SleepStart2 = "lazy067";
        public const string SleepEnd0 = "lazy068";
        public const string SleepEnd1 = "lazy069";
        public const string SleepEnd2 = "lazy070";
        public const string SleepEnd3 = "lazy071";
        public const string SleepEnd4 = "lazy072";
        /// <summary>
        /// Idle voices, the last IDs in the sequence.
        /// </summary>
        public const string Idle0 = "lazy073";
        public const string Idle1 = "lazy074";
        public const string Idle2 = "lazy075";
    }
}
