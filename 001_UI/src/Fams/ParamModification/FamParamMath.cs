/*
 * Accumulates one parameter's modifiers as an additive sum, a product of multipliers and an
 * optional override. It evaluates a base value as (base + sum) * product, or returns the override
 * as is when one is set. Callers clear it, feed modifiers and then evaluate. The float methods
 * wrap double versions, so precision is kept until the final conversion.
 */
#nullable enable

using Utility.ZALRALIAApp;

namespace Fams.ParamModification
{
    /// <summary>
    /// ファミリーパラメータの加算・倍率を一時補正として扱うための計算コンテナ。
    /// ランタイムHPの減算同様、基礎値・恒久補正には触れず、参照時だけ評価する。
    /// </summary>
    public class FamParamMath
    {
        private double _addSum;
        private double _multiplyResult = 1;
        private bool _hasOverride;
        private double _overrideValue;
        /// <summary>
        /// ID of the override currently held. It is compared only while _hasOverride is true.
        /// </summary>
        private int _currentOverrideID;

        public float AddSum => (float)_addSum;
        public float MultiplyResult => (float)_multiplyResult;

        /// <summary>
        /// 後方互換のため float API を維持しつつ、内部では double に接続する。
        /// 有限な小数baseValueを中途floatへ落とさず、内部評価したdoubleを
        /// 境界だけfloatへ接続して数値傾向を保つ。
        /// </summary>
        internal double AddSumDouble => _addSum;

        public void AddModifier(MathType mathType, float value, int ID)
            => AddModifierDouble(mathType, value, ID);

        internal void AddModifierDouble(MathType mathType, double value, int ID)
        {
            switch (mathType)
            {
                case MathType.Add:
                    _addSum += value;
                    break;

                case MathType.Multiply:
                    _multiplyResult *= value;
                    break;

                case MathType.Override:
                    // The highest ID wins and equal IDs go to the later call. Overrides with IDs 3
                    // then 5 leave 5's value, and 5 then 3 also leave 5's value.
                    if (!_hasOverride || ID >= _currentOverrideID)
                    {
                        _hasOverride = true;
                        _overrideValue = value;
                        _currentOverrideID = ID;
                    }
                    break;
            }
        }

        public float Math(float baseValue)
            => (float)MathDouble(baseValue);

        internal double MathDouble(double baseValue)
        {
            if (_hasOverride) return _overrideValue;
            // Example: base 10, adds 2 and 3 and multipliers 2 and 0.5 give (10+5)*1 = 15.
            return (baseValue + _addSum) * _multiplyResult;
        }

        /// <summary>
        /// Lets another container's add sum join this one's before this container's product
        /// applies.
        /// </summary>
        internal double MathDoubleWithAdditionalAdd(double baseValue, double additionalAdd)
        {
            if (_hasOverride) return _overrideValue;
            return (baseValue + _addSum + additionalAdd) * _multiplyResult;
        }

        /// <summary>
        /// Applies only this container's product, for a base that already contains the adds.
        /// </summary>
        internal double MathDoubleWithoutAdd(double baseValue)
        {
            if (_hasOverride) return _overrideValue;
            return baseValue * _multiplyResult;
        }

        public void Clear()
        {
            _addSum = 0;
            _multiplyResult = 1;
            _hasOverride = false;
            _overrideValue = 0;
            // While _hasOverride is false, the first override is taken whatever this value is.
            _currentOverrideID = int.MinValue;
        }
    }
}
