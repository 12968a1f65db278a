// Stands in for the patching helper's utility namespace (SPT.Reflection.Utils). The plug-in imports the namespace but
// calls none of its members, so it holds one internal marker that lets the namespace exist.
namespace SPT.Reflection.Utils
{
    internal static class NamespaceMarker
    {
    }
}
