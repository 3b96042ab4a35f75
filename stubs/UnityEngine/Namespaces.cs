// Stand-in for Unity (UnityEngine core): engine namespaces the game imports without using anything from them.
namespace UnityEngine.Playables { internal static class NamespaceMarker { } }
namespace UnityEngine.SocialPlatforms { internal static class NamespaceMarker { } }
namespace UnityEngine.UIElements { internal static class NamespaceMarker { } }
namespace Unity.Properties { internal static class NamespaceMarker { } }
