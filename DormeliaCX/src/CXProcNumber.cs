using System;
using System.Collections.Generic;

namespace Dormelia.CX
{
    /// <summary>
    /// The proc numbers this library supports and their models. A proc string is
    /// "&lt;proc number&gt;-V&lt;revision&gt;,&lt;minor&gt;", for example "R001-186-V2,2" for a CX1.
    /// </summary>
    internal static class CXProcNumber
    {
        private static readonly Dictionary<string, string> Models = new Dictionary<string, string>
        {
            { "R001-186", "CX1" }
        };

        // Upper-case model name, "" when the proc number is unknown.
        public static string ModelName(string proc)
        {
            string Model;
            return Models.TryGetValue(Number(proc), out Model) ? Model.ToUpperInvariant() : "";
        }

        public static bool Supported(string proc)
        {
            return Models.ContainsKey(Number(proc));
        }

        // The part before "-V", or the whole string when it has no revision.
        private static string Number(string proc)
        {
            int i = proc.LastIndexOf("-V", StringComparison.Ordinal);
            return (i < 0) ? proc : proc.Substring(0, i);
        }
    }
}
