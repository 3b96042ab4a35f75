/*
 * Empty MonoBehaviour that adds no behaviour of its own.
 */
using R3;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace Input.PlayerAction
{
    public class FuncInput : MonoBehaviour
    {
    }
}
