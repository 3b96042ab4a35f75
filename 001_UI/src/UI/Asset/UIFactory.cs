/*
 * Declares an empty UIFactory class with no members of its own.
 */
using UI.Cursor.CursorHitInformation;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Asset
{
    public class UIFactory
    {
    }
}
