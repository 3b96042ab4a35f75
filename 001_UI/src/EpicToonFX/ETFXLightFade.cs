/*
 * Linearly fades this GameObject's Light to zero over life seconds, then applies onLifeEnd.
 */
using UnityEngine;

namespace EpicToonFX
{
	public class ETFXLightFade : MonoBehaviour
	{
		private Light li;
		private float initIntensity;
		[Header("Seconds to dim the light")]
		public float life = 0.2f;
		public OnLifeEnd onLifeEnd = OnLifeEnd.Destroy;

		public enum OnLifeEnd
		{
			DoNothing,
			Disable,
			Destroy,
		}


		// Use this for initialization
		private void Start ()
		{
			li = GetComponent<Light>();
			if (li != null) {
				initIntensity = li.intensity;
			}
		}
	
		// Update is called once per frame
		private void Update ()
		{
			if (li != null) {
				// Each frame removes initIntensity × deltaTime/life. With intensity 2 and life
				// 0.2, the light drops 10 per second and reaches zero after 0.2 s.
				li.intensity -= initIntensity*(Time.deltaTime/life);
				if (li.intensity <= 0) {
					switch (onLifeEnd)
					{
						case OnLifeEnd.DoNothing:
							break;
						case OnLifeEnd.Disable:
							li.enabled = false;
							break;
						case OnLifeEnd.Destroy:
							// Removes only the Light component, not the GameObject.
							Destroy(li);
							break;
						default:
							break;
					}
				}
			}
		}
	}
}
