/*
 * Exposes an inspector-set CanvasGroup that TaxWindowController uses when its own field is empty.
 */
using UnityEngine;

namespace Tax
{
    [DisallowMultipleComponent]
    public sealed class TaxWindowRootReferences : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _rootCanvasGroup;

        public CanvasGroup RootCanvasGroup => _rootCanvasGroup;
    }
}
