/*
 * Material kinds for port meshes; Num is the count of kinds.
 */
using UnityEngine;

namespace Map.MapObjects.Mono.Port
{
    public enum PortMaterialType
    {
        Woody,
        Net,
        NetStrong,
        Frame,
        Num,
    }

}
