// Stand-in for Utage (visual-novel engine): the UtageExtensions namespace the game imports (no member of it is called).
namespace UtageExtensions
{
    internal static class UtageExtensionsNamespace
    {
    }
}
