/*
 * Plain initial values for one family parameter. FamParamInstanceCreator turns each into a
 * FamRuntimeParam that evaluates to (baseValue + addValue) * multipleValue before clamping, so the
 * defaults 1, 0, 1 give 1.
 */
namespace Fams.ParamModification
{
    /// <summary>
    /// パラメータを生成する際の初期値
    /// </summary>
    public struct FamOnBootParamStruct
    {
        public FamParamName paramName;
        public float baseValue;
        public float addValue;
        public float multipleValue;

        public FamOnBootParamStruct(FamParamName paramName, float baseValue = 1, float addValue = 0, float multipleValue = 1)
        {
            this.paramName = paramName;
            this.baseValue = baseValue;
            this.addValue = addValue;
            this.multipleValue = multipleValue;
        }
    }
}
