/*
 * Record wrapper for a level, so equal levels match as dictionary keys.
 */
namespace Items.Orders.OrderPoolHelpers
{
    public record OrderLevel
    {
        public int level;

        public OrderLevel(int level)
        {
            this.level = level;
        }
    }
}
