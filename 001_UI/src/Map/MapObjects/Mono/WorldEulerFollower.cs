/*
 * On Awake, hands its transform and a 0.1 offset to SetEulerWithPositionOffset.
 */
using UnityEngine;

namespace Map.MapObjects.Mono
{
    public class WorldEulerFollower : MonoBehaviour
    {
        private void Awake()
        {
            Utility.ZALRALIAApp.ZALRALIAWorldParam.SetEulerWithPositionOffset(transform, 0.1f);
        }
    }
}
