/*
 * Logs each info or warning message at most once per key, with info and warning keys tracked
 * separately.
 */
using System.Collections.Generic;

namespace VanillaBarrelPlus.Visuals;

internal static class VisualDiagnostics
{
    internal static void InfoOnce(string key, string message)
    {
        // HashSet.Add returns false for a seen key, so repeats stay silent.
        if (Reported.Add(key)) Plugin.Log?.LogInfo(message);
    }

    internal static void WarnOnce(string key, string message)
    {
        if (Warned.Add(key)) Plugin.Log?.LogWarning(message);
    }

    private static readonly HashSet<string> Warned = [];
    private static readonly HashSet<string> Reported = [];
}
