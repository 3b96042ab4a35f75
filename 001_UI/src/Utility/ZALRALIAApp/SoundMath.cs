/*
 * Converts decibels to linear amplitude and back; the reverse clamps to 0.0001–1, so 0 becomes -80
 * dB.
 */
using UnityEngine;

namespace Utility.ZALRALIAApp
{
    public static class SoundMath
    {
		public static float DecibelToZeroOne(this float inDecibel)
		{
			return Mathf.Pow(10f, inDecibel / 20f);
		}

		public static float ZeroOneToDecivel(this float inValue)
		{
			inValue = Mathf.Clamp(inValue, 0.0001f, 1f);
			return Mathf.Log10(inValue) * 20f;
		}
	}
}
