/*
 * Creates the own-tag view once from serialized scene references and passes a recorder to it to
 * refresh the shown counts.
 */
using UI.Information.Hover;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UI.ViewWithCells;
using UnityEngine;
using UnityEngine.UI;

namespace Items.Delivery
{
    public class OwnTagUIManager : MonoBehaviour
    {
        [SerializeField] private UIInputView _generationView;
        [SerializeField] private LayoutGroup _layoutGroup;
        [SerializeField] private CellComponents _cellComponents;
        [SerializeField] private InfoPrefabController _ownTagInfoPrefab;
        private OwnTagView _ownTagView;

        public void Initialize()
        {
            // Later calls keep the first view instead of building another one.
            if (_ownTagView == null)
            {
                _ownTagView = new OwnTagView(_generationView.GenerationOwner, _layoutGroup, _cellComponents,
                    _ownTagInfoPrefab);
            }
        }

        /// <summary>
        /// Initialize must have run first, or _ownTagView is still null.
        /// </summary>
        public void UpdateCount(ResourceTagsRecorder recorder)
        {
            _ownTagView.UpdateCount(recorder);
        }
    }
}
