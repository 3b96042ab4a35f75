using BaseSystem;
using UnityEngine;
using UnityEngine.UI;

namespace UI.PatronCorpLogo
{
    /// <summary>
    /// Displays the large Addressable corporation logo for a Patron.
    /// </summary>
    public sealed class PatronCorpLogoLargeImage : PatronCorpLogoImageBase
    {
        /// <summary>
        /// Uses the address with the large suffix.
        /// </summary>
        protected override bool UsesLargeSprite => true;
    }
}
