/*
 * Unity property attribute holding display labels for an array's elements, given either directly
 * or as an enum type's names minus the ones listed to skip.
 */
using System;
using System.Linq;
using UnityEngine;
namespace EditorExtensions
{
    /// <summary>
    /// 配列の要素名を指定した文字列に設定するアトリビュート
    /// </summary>
    public class NamedArrayAttribute : PropertyAttribute
    {
        public readonly string[] names;

        public NamedArrayAttribute(string[] names) => this.names = names;

        public NamedArrayAttribute(Type enumType, params string[] namesToSkip)
        {
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("enumType must be an enum");
            }
            var names_ = Enum.GetNames(enumType);
            // Skipped names drop out and the later labels move up: enum A, B, C skipping B gives
            // the labels A, C.
            this.names = names_.Where(n => !namesToSkip.Contains(n)).ToArray();
        }
    }
}
