/*
 * Supplies the progress count a demand checks, and clones itself so progress is not shared.
 */
namespace Items.IDemands
{
    /// <summary>
    /// 需要達成判定から参照される進捗カウント契約。
    /// </summary>
    public interface IDemandProgressCounter
    {
        int GetCurrentCount();
        IDemandProgressCounter Clone();
    }
}
