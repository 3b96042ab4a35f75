/*
 * Lists native or fixed resolution modes and the selectable aspect ratios, with Auto as the zero
 * value and default.
 */
using Unlocks.Perks;
using UnityEngine;
using UnityEngine.UI;
using Utility.ZALRALIAApp;

namespace Utility
{
    public enum ScreenResolutionMode
    {
        Native,
        Fixed
    }

    public enum ScreenAspectRatioMode
    {
        Auto,
        FourThree,
        SixteenTen,
        SixteenNine,
        TwentyOneNine,
        ThirtyTwoNine
    }
}
