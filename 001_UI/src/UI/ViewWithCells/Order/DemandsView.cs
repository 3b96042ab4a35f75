/*
 * Declares an empty DemandsView class with no members.
 */
namespace UI.ViewWithCells.Order
{
    public class DemandsView
    {
    }
}
