using Input;
using R3;
using UnityEngine;
using Utility.GridMap;

namespace UI.Interaction
{
    public interface IWorldOperationRenderContext
    {
        Camera ActiveCamera { get; }
        bool IsConfigured { get; }
        bool IsActive { get; }
    }
}
