/*
 * Chooses whether orders are picked as in a normal game or as in the tutorial.
 */
namespace Items.Orders.OrderManagerHelpers
{
    public enum OrderPickType
    {
        NormalGame,
        Tutorial
    }

}
