// Stand-in for Rewired's UnityUI integration namespace: the plug-ins only import it, they use none of its types.
namespace Rewired.Integration.UnityUI;

internal static class NamespaceMarker
{
}
