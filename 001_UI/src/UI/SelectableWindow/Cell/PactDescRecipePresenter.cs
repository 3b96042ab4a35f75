/*
 * Renders a recipe-style pact description made of a top text, a recipe view and a bottom text,
 * filled from a PactRecipeDescriptionPayload during the base presenter's session. The base class
 * calls ConfigureInteraction before Apply, so the stored interaction context is already set when
 * the recipe view is built with it. The canvas group is kept non-interactive and non-blocking.
 * Pointer hits are resolved on request by TryHitTestCurrent, which checks both texts and the
 * recipe view and keeps the frontmost match.
 */
using Pact;
using TMPro;
using UI.Information.Hover;
using UnityEngine;

namespace UI.SelectableWindow.Cell
{
    public sealed class PactDescRecipePresenter : PactDescriptionTemplatePresenter<PactRecipeDescriptionPayload>
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private TextMeshProUGUI _topText;
        [SerializeField] private HoverLinkTMP _topHoverLink;
        [SerializeField] private CellRecipeWithFamIconComponents _recipeView;
        [SerializeField] private TextMeshProUGUI _bottomText;
        [SerializeField] private HoverLinkTMP _bottomHoverLink;
        /// <summary>
        /// Set by ConfigureInteraction and passed to the recipe view on each Apply; Clear leaves
        /// the last context in place.
        /// </summary>
        private PactDescriptionInteractionContext _interaction;

        public override PactDescriptionTemplateKind TemplateKind => PactDescriptionTemplateKind.DescRecipe;

        /// <summary>
        /// Runs at load and again on inspector edits, so the canvas group stays passive both in
        /// play mode and in the editor.
        /// </summary>
        private void Awake() => ConfigureAsPassiveView();
        private void OnValidate() => ConfigureAsPassiveView();

        protected override void Apply(PactRecipeDescriptionPayload payload)
        {
            if (_topText)
            {
                _topText.text = payload.TopText;
                // Rebuilds the text info now, so a link hit test made right after Apply sees the
                // new links rather than the previous text's links.
                _topText.ForceMeshUpdate();
            }

            if (_bottomText)
            {
                _bottomText.text = payload.BottomText;
                _bottomText.ForceMeshUpdate();
            }

            if (!_recipeView)
            {
                return;
            }

            _recipeView.CreatePresentationView(payload.Recipe, _interaction);
        }

        public override void Clear()
        {
            if (_topText)
            {
                _topText.text = string.Empty;
            }

            if (_bottomText)
            {
                _bottomText.text = string.Empty;
            }

            _recipeView?.ClearPresentationView();
        }

        protected override void ConfigureInteraction(PactDescriptionInteractionContext context)
        {
            _interaction = context;
            var localPact = context.Mode == PactDescriptionInteractionMode.LocalPactCell;

            // Hover links work only in the local pact cell mode; in any other mode they get a null
            // passthrough root and are disabled.
            if (_topHoverLink)
            {
                _topHoverLink.ConfigureRaycastPassthroughRoot(localPact ? context.RaycastPassthroughRoot : null);
                _topHoverLink.enabled = localPact;
            }

            if (_bottomHoverLink)
            {
                _bottomHoverLink.ConfigureRaycastPassthroughRoot(localPact ? context.RaycastPassthroughRoot : null);
                _bottomHoverLink.enabled = localPact;
            }
        }

        protected override bool TryHitTestCurrent(PactDescriptionPointerQuery query, out PactDescriptionPointerHit hit)
        {
            hit = default;
            var found = false;
            // Starts below any real depth, so the first hit found always wins. Later checks use
            // >=, so on equal depth the later element wins: if the top text is at depth 5 and the
            // bottom text is also at depth 5, the bottom link is chosen, and the recipe view,
            // checked last, wins a tie with either text.
            int foundDepth = int.MinValue;

            if (PactDescriptionHitTestUtility.TryGetLinkedReference(_topText, query, Session, out var topReference))
            {
                found = true;
                foundDepth = _topText.depth;
                hit = PactDescriptionPointerHit.ForReference(topReference);
            }

            if (PactDescriptionHitTestUtility.TryGetLinkedReference(_bottomText, query, Session, out var bottomReference)
                && _bottomText.depth >= foundDepth)
            {
                found = true;
                foundDepth = _bottomText.depth;
                hit = PactDescriptionPointerHit.ForReference(bottomReference);
            }

            // foundDepth is not updated after this check because nothing is tested after the
            // recipe view.
            if (_recipeView
                && _recipeView.TryHitTestPresentation(query, Session, out var recipeHit, out var recipeDepth)
                && recipeDepth >= foundDepth)
            {
                found = true;
                hit = recipeHit;
            }

            return found;
        }

        private void ConfigureAsPassiveView()
        {
            if (!_canvasGroup)
            {
                return;
            }

            // The group neither takes clicks nor blocks raycasts; hits are resolved through the
            // hit test path instead.
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }
    }
}
