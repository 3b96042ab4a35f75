/*
 * Immutable data for a lease: its ID, its patron and its base progress increase, which defaults to
 * 1.
 */
namespace Lease
{
    public record LeaseProperty(string LeaseID, BaseSystem.Patron Patron, int BaseProgressIncrease = 1);
}
