using System;
using System.Diagnostics;
using System.Text;

namespace Dormelia.Utils
{
    /// <summary>
    /// Debug output through System.Diagnostics.Trace. A message is written when its level is at
    /// most Level; the default 0 keeps every call silent. The methods never throw, since they are
    /// called from catch blocks, locks and timer threads.
    /// </summary>
    public static class SRDebug
    {
        public static int Level = 0;

        // With no arguments the text is written as it is, so braces in it need no escaping.
        public static void DebugPrint(int level, string format, params object[] args)
        {
            if (level > Level) return;
            try
            {
                Trace.WriteLine((args == null || args.Length == 0) ? format : String.Format(format, args));
            }
            catch (Exception)
            {
            }
        }

        // Title line, then 16 bytes a line with their offset.
        public static void DebugDumpHex(int level, string title, byte[] data)
        {
            if (level > Level) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} ({1} bytes)", title, data.Length);
                for (int i = 0; i < data.Length; i++)
                {
                    if (i % 16 == 0) sb.AppendFormat("\n{0:X4}:", i);
                    sb.AppendFormat(" {0:X2}", data[i]);
                }
                Trace.WriteLine(sb.ToString());
            }
            catch (Exception)
            {
            }
        }

        public static void DebugPrintHex(int level, string title, byte[] data)
        {
            if (level > Level) return;
            try
            {
                Trace.WriteLine(title + ": " + BitConverter.ToString(data).Replace('-', ' '));
            }
            catch (Exception)
            {
            }
        }
    }
}
