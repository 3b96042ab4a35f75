/*
 * Buffs answer through IsActive whether free land pricing applies right now.
 */
namespace Buff.Interface
{
    /// <summary>
    /// 有効な間、土地の購入価格を無料にするバフIF
    /// </summary>
    public interface ISetLandPriceFree
    {
        bool IsActive();
    }
}
