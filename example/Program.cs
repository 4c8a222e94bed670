/*
 * Dispatches on the first argument to one example, and each when clause checks the remaining
 * argument count. The exit code is 0 when the example ran, 1 when it threw and its message was
 * printed, and 2 when no case matched and the usage line was printed.
 */
using System;
using System.Linq;

namespace Example
{
    /// <summary>One short example per library, chosen by the first argument.</summary>
    static class Program
    {
        /// <summary>
        /// Single-threaded apartment, which the Windows Forms windows of the graph and live
        /// examples need.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            try
            {
                switch (command)
                {
                    case "snsr" when rest.Length == 1: SnsrExample.Run(rest[0]); return 0;
                    case "spectrum" when rest.Length > 0: SpectrumExample.Run(rest); return 0;
                    case "device" when rest.Length <= 1: DeviceExample.Run(rest.Length == 1 ? rest[0] : "127.0.0.2"); return 0;
                    case "graph" when rest.Length == 1 || rest.Length == 2: GraphExample.Run(rest[0], rest.Length == 2 ? rest[1] : null); return 0;
                    case "live" when rest.Length <= 1: LiveExample.Run(rest.Length == 1 ? rest[0] : "127.0.0.2"); return 0;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            Console.Error.WriteLine("usage: Example snsr FILE | spectrum V1 V2 ... | device [ADDRESS] | graph FILE.snsr [VIDEO] | live [ADDRESS]");
            return 2;
        }
    }
}
