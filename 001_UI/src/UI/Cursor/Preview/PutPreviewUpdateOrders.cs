/*
 * Declares the preview update hook and the order values for each preview step, all offset from
 * Snap at 100.
 */
using ObservableCollections;

namespace UI.Cursor.Preview
{
    public interface IPutPreviewUpdatable
    {
        void UpdatePreview();
    }
    
    public static class PreviewUpdateOrders
    {
        public const int Snap = 100;

        public const int SetTileMask = Snap + 50;
        
        public const int SetCubeView = Snap + 101;
        
        public const int HideChildCube = Snap + 102;
        
        /// <summary>
        /// MoveCube works out to 200, which places it between SetTileMask at 150 and SetCubeView at
        /// 201.
        /// </summary>
        public const int MoveCube = Snap + 100;
        
        public const int SetNeighbourCube = Snap + 104;
    }
}
