/*
 * Holds serialized layout group and template cell references for subclasses, with no behavior of
 * its own.
 */
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;

namespace UI.ViewWithCells
{
    public class ViewWithCellsUIManager : MonoBehaviour
    {
       [SerializeField] protected LayoutGroup _layoutGroup;
       [SerializeField] protected CellComponents _cellComponents;
       
    }
    
}
