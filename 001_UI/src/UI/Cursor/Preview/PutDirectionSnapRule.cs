/*
 * Lists the rules that a put preview can use to snap direction, from no snapping to aligning a
 * craftable's input or output with a prioritized transport or a worker output.
 */
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using Input;
using R3;
using UI;
using UI.Tips;
using R3.Triggers;
using UnityEngine;
using Utility;
using Utility.ZALRALIAApp;

namespace UI.Cursor.Preview
{
    public enum PutDirectionSnapRule
    {
        None,
        CraftableInputFromPrioritizedTransportOutput,
        CraftableOutputToPrioritizedTransportInput,
        CraftableInputFromWorkerOutput
    }
}
