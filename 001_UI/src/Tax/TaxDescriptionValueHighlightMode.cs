namespace Tax
{
    /// <summary> Tax説明文値の強調方法 </summary>
    public enum TaxDescriptionValueHighlightMode
    {
        /// <summary>
        /// Highlights only the slot that is active.
        /// </summary>
        ActiveSlot,
        /// <summary>
        /// Highlights every value.
        /// </summary>
        AllValues
    }
}
