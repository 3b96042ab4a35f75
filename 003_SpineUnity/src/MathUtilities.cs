/*
 * Per-component inverse linear interpolation: each result is where value lies between a and b,
 * with 0 at a and 1 at b.
 */
using UnityEngine;

namespace Spine.Unity
{
	public static class MathUtilities
	{
		/// <summary>
		/// The result is not clamped: a=2 and b=6 give 0.25 for 3 and 1.5 for 8. Equal a and b
		/// divide by zero, giving infinity or NaN.
		/// </summary>
		public static float InverseLerp (float a, float b, float value)
		{
			return (value - a) / (b - a);
		}

		public static Vector2 InverseLerp (Vector2 a, Vector2 b, Vector2 value)
		{
			return new Vector2((value.x - a.x) / (b.x - a.x), (value.y - a.y) / (b.y - a.y));
		}

		public static Vector3 InverseLerp (Vector3 a, Vector3 b, Vector3 value)
		{
			return new Vector3((value.x - a.x) / (b.x - a.x), (value.y - a.y) / (b.y - a.y), (value.z - a.z) / (b.z - a.z));
		}

		public static Vector4 InverseLerp (Vector4 a, Vector4 b, Vector4 value)
		{
			return new Vector4((value.x - a.x) / (b.x - a.x), (value.y - a.y) / (b.y - a.y), (value.z - a.z) / (b.z - a.z), (value.w - a.w) / (b.w - a.w));
		}
	}
}
