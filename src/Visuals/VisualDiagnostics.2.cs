using System.Collections.Generic;

namespace VanillaBarrelPlus.Visuals
{
    internal static class VisualDiagnostics
    {
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static readonly HashSet<string> Reported = new HashSet<string>();

        internal static void InfoOnce(string key, string message)
        {
            if (Reported.Add(key))
                Plugin.Log?.LogInfo(message);
        }

        internal static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key)) Plugin.Log?.LogWarning(message);
        }
    }
}
