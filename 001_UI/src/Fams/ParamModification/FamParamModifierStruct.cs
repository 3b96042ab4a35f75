/*
 * Immutable description of one modifier: the parameter it targets, how it applies (add, multiply
 * or override through MathType) and its value. It is passed by value to permanent, temporary and
 * local modifier paths.
 */
using Utility.ZALRALIAApp;

namespace Fams.ParamModification
{
    [System.Serializable]
    public struct FamParamModifierStruct
    {
        //種類
        public readonly FamParamName paramName;
        //補正の仕方
        public readonly MathType mathType;
        //補正値
        public readonly float modifyValue;

        /// <param name="paramName">補正するパラメーター</param>
        /// <param name="mathType">補正方法</param>
        /// <param name="modifyValue">オーバーライド以外は0が初期値、オーバーライドは1が初期値</param>
        public FamParamModifierStruct(FamParamName paramName, MathType mathType, float modifyValue)
        {
            this.paramName = paramName;
            this.mathType = mathType;
            this.modifyValue = modifyValue;
        }
    }
}
