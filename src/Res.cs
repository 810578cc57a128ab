using System;
using System.IO;

namespace Schedule2
{
    /// <summary>
    /// Embedded resources, found by their full manifest name in whichever loaded assembly
    /// carries them.
    /// </summary>
    internal static class Res
    {
        /// <summary>The first stream of that name among the loaded assemblies; null if none has it.</summary>
        public static Stream Open(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies (Harmony's patches) carry no resources and throw when asked.
                if (a.IsDynamic) continue;
                Stream s = null;
                try { s = a.GetManifestResourceStream(name); } catch { }
                if (s != null) return s;
            }
            return null;
        }
    }
}
