/*
 * Defines the small value types passed between the host and its presenters. The interaction
 * context says whether the description sits in a local pact cell or in an external host. The
 * pointer query carries the screen point, the camera, optional host bounds and the session
 * generation it was made for. The pointer hit carries the resolved reference and what a primary
 * click should do. All three are readonly structs, built through constructors or factory methods.
 */
using System;
using Pact;
using Pact.MasterData;
using TMPro;
using UI.Information;
using UI.Information.Hover;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// Built through its two factories; a default-constructed value has the default Mode and null
    /// objects.
    /// </summary>
    public readonly struct PactDescriptionInteractionContext
    {
        private PactDescriptionInteractionContext(
            PactDescriptionInteractionMode mode,
            Button clickForwardButton,
            GameObject raycastPassthroughRoot)
        {
            Mode = mode;
            ClickForwardButton = clickForwardButton;
            RaycastPassthroughRoot = raycastPassthroughRoot;
        }

        public PactDescriptionInteractionMode Mode { get; }
        public Button ClickForwardButton { get; }
        public GameObject RaycastPassthroughRoot { get; }

        public static PactDescriptionInteractionContext ForLocalPactCell(
            Button clickForwardButton,
            GameObject raycastPassthroughRoot)
        {
            // Uses Unity's object truth test, so a destroyed button or root is rejected just like
            // null.
            if (!clickForwardButton)
            {
                throw new ArgumentNullException(nameof(clickForwardButton));
            }

            if (!raycastPassthroughRoot)
            {
                throw new ArgumentNullException(nameof(raycastPassthroughRoot));
            }

            return new PactDescriptionInteractionContext(
                PactDescriptionInteractionMode.LocalPactCell,
                clickForwardButton,
                raycastPassthroughRoot);
        }

        /// <summary>
        /// An external host gets no click button and no passthrough root; the recipe presenter
        /// turns its hover links off in this mode.
        /// </summary>
        public static PactDescriptionInteractionContext ForExternalHost()
        {
            return new PactDescriptionInteractionContext(
                PactDescriptionInteractionMode.ExternalHost,
                null,
                null);
        }
    }

    public readonly struct PactDescriptionPointerQuery
    {
        public PactDescriptionPointerQuery(
            Vector2 screenPosition,
            Camera eventCamera,
            RectTransform hostBounds,
            int sessionGeneration)
        {
            ScreenPosition = screenPosition;
            EventCamera = eventCamera;
            HostBounds = hostBounds;
            SessionGeneration = sessionGeneration;
        }

        public Vector2 ScreenPosition { get; }
        public Camera EventCamera { get; }
        public RectTransform HostBounds { get; }
        /// <summary>
        /// Compared with the generation of the session; a query made for an older session is
        /// refused.
        /// </summary>
        public int SessionGeneration { get; }
    }

    public readonly struct PactDescriptionPointerHit
    {
        public PactDescriptionPointerHit(
            PactInfoReference reference,
            bool consumePrimaryClick,
            PactDescriptionPrimaryAction primaryAction)
        {
            Reference = reference;
            ConsumePrimaryClick = consumePrimaryClick;
            PrimaryAction = primaryAction;
        }

        public PactInfoReference Reference { get; }
        public bool ConsumePrimaryClick { get; }
        public PactDescriptionPrimaryAction PrimaryAction { get; }

        /// <summary>
        /// Every linked reference consumes the primary click, but only pact references navigate;
        /// any other kind consumes the click with no action.
        /// </summary>
        public static PactDescriptionPointerHit ForReference(PactInfoReference reference)
        {
            return new PactDescriptionPointerHit(
                reference,
                consumePrimaryClick: true,
                reference.Kind == PactInfoReferenceKind.Pact
                    ? PactDescriptionPrimaryAction.NavigateReferencedPact
                    : PactDescriptionPrimaryAction.None);
        }
    }
}
