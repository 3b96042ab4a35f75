/*
 * At start, scales the AudioSource pitch once by a random factor within ±randomPercent percent,
 * which gives 0.9 to 1.1 for 10.
 */
using System;
using UnityEngine;

namespace EpicToonFX
{
	public class ETFXPitchRandomizer : MonoBehaviour
	{
		public float randomPercent = 10f;

		// Use this for initialization
		private void Start ()
		{
			transform.GetComponent<AudioSource>().pitch *= 1 + UnityEngine.Random.Range(-randomPercent / 100, randomPercent / 100);
		}
	}
}
