/*
 * Forwards an availability change to each PortMaterialsMono in its list, in list order.
 */
using UnityEngine;

namespace Map.MapObjects.Mono.Port
{
    public class PortMaterialsMonoArray : MonoBehaviour
    {
        [SerializeField] private PortMaterialsMono[] _portMaterialsMonoArray;

        public void ChangeMaterial(bool isAvailable)
        {
            foreach (var portMaterialsMono in _portMaterialsMonoArray) portMaterialsMono.ChangeMaterial(isAvailable);
        }
    }
}
