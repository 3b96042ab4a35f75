using Pact.PactIgnoredBonus;

namespace UI.ScrollViewSystem
{
    /// <summary>
    /// 契約未選択ボーナスの一覧。表示セルの並びと抽選の順はこの順に従う。
    /// </summary>
    public static class PactIgnoredBonusCatalog
    {
        private static readonly IPactIgnoredBonus[] Bonuses =
        {
            new UnlockPactBonusWorker(),
            new UnlockPactBonusResource(),
            new UnlockPactBonusFam(),
            new UnlockPactBonusConveyor(),
            new UnlockPactBonusFreeLand(),
        };

        /// <summary>
        /// A copy, so callers cannot reorder the catalog the cells are bound to.
        /// </summary>
        public static IPactIgnoredBonus[] GetBonuses() => (IPactIgnoredBonus[])Bonuses.Clone();
    }
}
