/*
 * Shows a plain-text description payload in one TextMeshPro field for the DescOnlyText template
 * kind and resolves pointer hits on its links. Apply writes the text and forces a mesh update so
 * link geometry is current, and hit testing passes the field, query and session to the shared
 * helper.
 */
using Pact;
using TMPro;
using UnityEngine;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// DescOnly テキストテンプレートを説明テキストへ表示するクラス
    /// </summary>
    public sealed class PactDescOnlyTextPresenter
    : PactDescriptionTemplatePresenter<PactTextDescriptionPayload>
    {
        [SerializeField] private TextMeshProUGUI _descriptionText;

        public override PactDescriptionTemplateKind TemplateKind =>
            PactDescriptionTemplateKind.DescOnlyText;

        protected override void Apply(PactTextDescriptionPayload payload)
        {
            // Without an assigned text field, apply and clear both do nothing.
            if (!_descriptionText)
            {
                return;
            }

            _descriptionText.text = payload.Text;
            _descriptionText.ForceMeshUpdate();
        }

        public override void Clear()
        {
            if (_descriptionText)
            {
                _descriptionText.text = string.Empty;
            }
        }

        protected override bool TryHitTestCurrent(
            PactDescriptionPointerQuery query,
            out PactDescriptionPointerHit hit)
        {
            // hit stays default and false is returned when no linked reference lies under the
            // pointer.
            hit = default;
            if (!PactDescriptionHitTestUtility.TryGetLinkedReference(
                    _descriptionText,
                    query,
                    Session,
                    out PactInfoReference reference))
            {
                return false;
            }

            hit = PactDescriptionPointerHit.ForReference(reference);
            return true;
        }
    }
}
