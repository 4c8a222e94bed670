using System;
using System.Globalization;

namespace Dormelia.Utils
{
    public static class StringFormatting
    {
        // 19 characters, so it fits the 32-byte date fields of the device packets.
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static string DateTimeString(DateTime Time)
        {
            return Time.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits on the character, drops empty pieces, then trims each piece.
        /// </summary>
        public static string[] SplitNTrim(char Split, string Value)
        {
            string[] Strings = Value.Split(new char[] { Split }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < Strings.Length; i++)
                Strings[i] = Strings[i].Trim();
            return Strings;
        }
    }
}
