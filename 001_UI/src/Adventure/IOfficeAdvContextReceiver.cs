/*
 * Lets an implementer be handed an office ADV context object.
 */
namespace Adventure
{
    /// <summary>
    /// ADVコンテキストを受け取るIF。
    /// </summary>
    public interface IOfficeAdvContextReceiver
    {
        void SetAdvContext(OfficeAdvContext context);
    }
}
