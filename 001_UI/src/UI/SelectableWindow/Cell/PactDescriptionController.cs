/*
 * Chooses whether a pact description is driven by an external host or by a local pact cell, and
 * what its primary action does.
 */
using R3;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace UI.SelectableWindow.Cell
{
    public enum PactDescriptionInteractionMode
    {
        ExternalHost,
        LocalPactCell
    }

    public enum PactDescriptionPrimaryAction
    {
        None,
        NavigateReferencedPact
    }
}
