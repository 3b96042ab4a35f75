/*
 * Holds an immutable record that a center-screen message request, identified by its id and
 * category, went through a display event of the given type.
 */
namespace UI
{
    public readonly struct CenterMessageDisplayEvent
    {
        public CenterMessageDisplayEvent(long requestId,
            CenterMessageCategory category, CenterMessageDisplayEventType eventType)
        {
            RequestId = requestId;
            Category = category;
            EventType = eventType;
        }
        public long RequestId { get; }
        public CenterMessageCategory Category { get; }
        public CenterMessageDisplayEventType EventType { get; }
    }
}
