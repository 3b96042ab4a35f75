/*
 * Exposes the active camera for world operations and whether this render context is configured and
 * active.
 */
using Input;
using R3;
using UnityEngine;

namespace UI.Interaction
{
    public interface IWorldOperationRenderContext
    {
        Camera ActiveCamera { get; }
        bool IsConfigured { get; }
        bool IsActive { get; }
    }
}
