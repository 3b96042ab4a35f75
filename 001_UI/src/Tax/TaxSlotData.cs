/*
 * Immutable value holding the effect ID assigned to one tax slot.
 */
namespace Tax
{
    public readonly struct TaxSlotData
    {
        public TaxSlotData(string effectID)
        {
            this.EffectID = effectID;
        }

        public string EffectID { get; }
    }
}
