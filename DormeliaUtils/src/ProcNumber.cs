using System;

namespace Dormelia.Utils
{
    /// <summary>
    /// A proc string is "&lt;proc number&gt;-V&lt;revision&gt;,&lt;minor&gt;", for example "R001-186-V2,2".
    /// </summary>
    public static class ProcNumber
    {
        // The number after "-V" (2 in the example), 0 when there is none.
        public static int Revision(string proc)
        {
            int i = proc.LastIndexOf("-V", StringComparison.Ordinal);
            if (i < 0) return 0;

            string Rev = proc.Substring(i + 2);
            int Comma = Rev.IndexOf(',');
            if (Comma >= 0) Rev = Rev.Substring(0, Comma);

            int Ret;
            return Int32.TryParse(Rev, out Ret) ? Ret : 0;
        }
    }
}
