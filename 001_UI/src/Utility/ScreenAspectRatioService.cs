using Unlocks.Perks;
using UnityEngine;
using UnityEngine.UI;
using Utility.ZALRALIAApp;
using UI.Common;
using UI.Localization;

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
