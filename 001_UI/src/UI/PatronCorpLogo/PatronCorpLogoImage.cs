using BaseSystem;
using UnityEngine;
using UnityEngine.UI;

namespace UI.PatronCorpLogo
{
    /// <summary>
    /// Displays the Addressable corporation logo for a Patron.
    /// </summary>
    public sealed class PatronCorpLogoImage : PatronCorpLogoImageBase
    {
        /// <summary>
        /// Uses the normal-size address.
        /// </summary>
        protected override bool UsesLargeSprite => false;
    }
}
