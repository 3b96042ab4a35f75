/*
 * Splits "+"-separated command text into at most three keys and hands them to
 * ManualCommandCell.SetCommand. For a pair whose two texts split into the same parts, the second
 * cell is blanked so the shared command appears only once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace UI.ManualUI
{
    public class ManualCommandSetter
    {
        public void SetCommandSingle(
            string text,
            ManualCommandCell cell)
        {
            // The count limit of 3 keeps any further plus signs in the last part: "A+B+C+D" gives
            // "A", "B", "C+D".
            var splits = text.Split('+', 3);
            // Slots with no part stay null, which SetCommand treats as hidden keys: "Ctrl+S" gives
            // "Ctrl", "S", null.
            var result = new string[3];
            for (var i = 0; i < 3; i++)
            {
                if (splits.Length > i)
                {
                    result[i] = splits[i];
                }
            }

            cell.SetCommand(result[0],
                            result[1],
                            result[2]);
        }

        public void SetCommandPair(
            string text1,
            string text2,
            ManualCommandCell cell1,
            ManualCommandCell cell2)
        {
            var splits1 = text1.Split('+', 3);
            var splits2 = text2.Split('+', 3);

            // The parts are compared element by element only when both texts have the same number
            // of parts; "A+B" against "A" is never treated as the same.
            if (splits1.Length == splits2.Length)
            {
                var isSame = true;
                for (var i = 0; i < splits1.Length; i++)
                {
                    if (splits1[i] != splits2[i])
                    {
                        isSame = false;
                    }
                }

                if (isSame)
                {
                    // A single empty part makes the second cell hide its first key because it is
                    // empty, and hide the other two because they are null, so cell2 shows nothing.
                    splits2 = new string[] { "" };
                }
            }

            var result1 = new string[3];
            var result2 = new string[3];
            for (var i = 0; i < 3; i++)
            {
                if (splits1.Length > i)
                {
                    result1[i] = splits1[i];
                }

                if (splits2.Length > i)
                {
                    result2[i] = splits2[i];
                }
            }

            cell1.SetCommand(result1[0],
                             result1[1],
                             result1[2]);
            cell2.SetCommand(result2[0],
                             result2[1],
                             result2[2]);
        }
    }
}
