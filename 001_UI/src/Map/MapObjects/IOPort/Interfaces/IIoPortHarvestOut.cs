using Map.Directions;
using Items.ValueCountSettings;
using Cysharp.Threading.Tasks;

namespace Map.MapObjects.IOPort.Interfaces
{
    /// <summary> 資源ポート </summary>
    public interface IIoPortHarvestOut : IIoPort
    {
        /// <summary> 外向きポートから、アイテム格納完了を戻り値にする </summary>
        /// <returns> trueはアイテムを格納 falseはアイテムが格納できない </returns>
        bool TryHarvestOut(Direction4 dir, ItemCount itemCount);

        /// <summary>
        /// hitFrom is the side the attacker is on; damage is applied as a float.
        /// </summary>
        void GotAttack(Direction4 hitFrom, float damage);

        /// <summary>
        /// Removes the pivot object of this resource.
        /// </summary>
        void DestroyPivot();
    }
}
