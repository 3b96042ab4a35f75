/*
 * Rotates the object each frame by rotateVector degrees per second times deltaTime, about local or
 * world axes as rotateSpace selects.
 */
using UnityEngine;

namespace EpicToonFX
{
	public class ETFXRotation : MonoBehaviour
	{
		[Header("Rotate axises by degrees per second")]
		public Vector3 rotateVector = Vector3.zero;
		public spaceEnum rotateSpace;

		public enum spaceEnum
		{
			Local,
			World,
		}

		private void Start ()
		{
		}


		private void Update ()
		{
			if (rotateSpace == spaceEnum.Local) {
				transform.Rotate(rotateVector*Time.deltaTime);
			}
			if (rotateSpace == spaceEnum.World) {
				transform.Rotate(rotateVector*Time.deltaTime, Space.World);
			}
		}
	}
}
