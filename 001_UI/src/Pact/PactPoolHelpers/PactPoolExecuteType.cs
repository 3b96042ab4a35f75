
/*
 * Names of the execution strategies used when resolving a pact pool selection.
 */
namespace Pact.PactPoolHelpers
{
    /// <summary>
    /// 契約の選択解決に使う実行方式を表す。
    /// </summary>
    public enum PactPoolExecuteType
    {
        Common,
        TakeN,
        TakeAll,
        IfTrueN,
        IfTrueNOnExecuteEvent
    }
}
