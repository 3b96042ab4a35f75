// Replacement for UniTask (Cysharp.Threading.Tasks.Linq): the game imports this namespace but uses nothing from it; this keeps it present.
namespace Cysharp.Threading.Tasks.Linq
{
    internal static class NamespaceMarker { }
}
