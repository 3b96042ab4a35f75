/*
 * Decides what a hover over a locked item should show: nothing, a perk that would unlock it, or a
 * future-update notice, packaged as a small immutable value. The resolver picks the case from a
 * patron's connection and implementation state, or from the state of the special-mission button.
 */
using BaseSystem;
using Unlocks.Perks;

namespace UI.Perks
{
    public readonly struct UnlockPerkHoverContent
    {
        private UnlockPerkHoverContent(UnlockPerkHoverContentKind kind, PerkProperty perk)
        {
            Kind = kind;
            Perk = perk;
        }

        public UnlockPerkHoverContentKind Kind { get; }
        public PerkProperty Perk { get; }
        /// <summary>
        /// FutureUpdate shows even without a perk, while the Perk kind needs one.
        /// </summary>
        public bool CanShow => Kind == UnlockPerkHoverContentKind.FutureUpdate || (Kind == UnlockPerkHoverContentKind.Perk && Perk != null);

        /// <summary>
        /// Perk is null here and Kind is the enum's default value.
        /// </summary>
        public static UnlockPerkHoverContent None => default;

        public static UnlockPerkHoverContent ForPerk(PerkProperty perk)
        {
            // A null perk gives None rather than a Perk kind with nothing in it.
            return perk == null ? None : new UnlockPerkHoverContent(UnlockPerkHoverContentKind.Perk, perk);
        }

        public static UnlockPerkHoverContent ForFutureUpdate(PerkProperty perk)
        {
            return new UnlockPerkHoverContent(UnlockPerkHoverContentKind.FutureUpdate, perk);
        }
    }

    public static class UnlockPerkHoverContentResolver
    {
        public static UnlockPerkHoverContent ResolveLockedPatron(Patron patron, bool hasConnection)
        {
            if (hasConnection)
            {
                return UnlockPerkHoverContent.None;
            }

            if (!Patrons.IsImplementedContactPatron(patron))
            {
                // The TryGet result is ignored, so an unimplemented patron always yields
                // FutureUpdate with whatever perk came back.
                PatronUnlockPerkResolver.TryGet(patron, out PerkProperty futurePerk);
                return UnlockPerkHoverContent.ForFutureUpdate(futurePerk);
            }

            // An implemented patron shows its unlock perk only if one is found and is still
            // locked.
            return PatronUnlockPerkResolver.TryGet(patron, out PerkProperty perk) && !perk.IsUnlocked
                ? UnlockPerkHoverContent.ForPerk(perk)
                : UnlockPerkHoverContent.None;
        }

        public static UnlockPerkHoverContent ResolveSpecialMission(bool shouldShowButton, bool canOpenButton)
        {
            // Nothing is shown when the button is hidden or can already be opened; with
            // shouldShowButton true and canOpenButton false, the repayment perk is looked up and
            // shown only if it is still locked.
            if (!shouldShowButton || canOpenButton)
            {
                return UnlockPerkHoverContent.None;
            }

            return PerkEffectService.TryGetPerk("ProceedRepayment1", out PerkProperty perk) && !perk.IsUnlocked
                ? UnlockPerkHoverContent.ForPerk(perk)
                : UnlockPerkHoverContent.None;
        }
    }
}
