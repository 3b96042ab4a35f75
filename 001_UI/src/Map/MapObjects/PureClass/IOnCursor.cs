/*
 * Hover callbacks for when the cursor enters and leaves an object.
 */
namespace Map.MapObjects.PureClass
{
   public interface IOnCursor
   {
      void OnCursorEnter();
      
      void OnCursorExit();
   }
}
