/*
 * Small stat formulas: add-then-multiply, a rate-based amount, and reflection helpers that add to
 * or scale a public int or float property found by name.
 */
using System;
using UnityEngine;

namespace Utility.ZALRALIAApp
{
    public static class ParamMath
	{
		/// <summary>
		/// The addition happens before the multiplication: base 10, add 5 and multiple 2 give 30,
		/// not 20.
		/// </summary>
		public static double Math(double baseStats, double addStats, double multipleStats)
		{
			return (baseStats + addStats) * multipleStats;
		}

		public static float Math(float baseStats, float addStats, float multipleStats)
		{
			return (baseStats + addStats) * multipleStats;
		}

		public static int Math(int baseStats, int addStats, int multipleStats)
		{
			return (baseStats + addStats) * multipleStats;
		}

		/// <summary>
		/// Returns only the derived amount, not base plus amount: 200 at rate 0.1 gives 20.
		/// </summary>
		public static float FixedAddByBaseRate(float baseStats, float rate)
		{
			return baseStats * rate;
		}

		/// <summary>
		/// Returns false and changes nothing for a null target, a missing or read-only public
		/// instance property, or a property type other than int or float.
		/// </summary>
		public static bool TryAdd(object target, string propertyName, float addValue)
        {
            if (target == null) return false;

            var prop = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (prop == null || !prop.CanWrite) return false;

            if (prop.PropertyType == typeof(int))
            {
                // ここで値を取り出して加算
                var current = (int)prop.GetValue(target);
                // The float is cast before adding, which truncates toward zero: 2.9 adds 2 and
                // -1.7 adds -1.
                prop.SetValue(target, current + (int)addValue);
            }
            else if (prop.PropertyType == typeof(float))
            {
                var current = (float)prop.GetValue(target);
                prop.SetValue(target, current + addValue);
            }
            else return false;

            return true;
        }

        public static bool TryMultiple(object target, string propertyName, float multiplier)
        {
            if (target == null) return false;

            var prop = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (prop == null || !prop.CanWrite) return false;

            if (prop.PropertyType == typeof(float))
            {
                var current = (float)prop.GetValue(target);
                prop.SetValue(target, current * multiplier);
            }
            else return false;

            return true;
        }
    }
}
