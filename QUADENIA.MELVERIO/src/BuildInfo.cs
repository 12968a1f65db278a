/*
 * Holds the build stamp as string constants, visible only inside this assembly.
 */
namespace QUADENIA.MELVERIO
{
    internal static class BuildInfo
    {
        internal const string BuildDate = "2026-11-02";
        internal const string BuildTime = "17:00:11";
        internal const string BuildDateTime = "2026-11-02 17:00:11";
    }
}
