/*
 * Converts loose values to strings, ints and doubles, giving a caller's default instead of
 * throwing, and cleans file names.
 */
using System.Globalization;
using System.Linq;

namespace Welravia.Library.Utils
{
    public static class CLibraryUtils
    {
        public static string ForceString(object value)
        {
            return value == null ? "" : value.ToString();
        }

        public static int ForceInt(object value, int defaultValue)
        {
            int result;
            // Null becomes "", which fails to parse, so null, non-numbers and values beyond int's
            // range all give defaultValue.
            return int.TryParse(ForceString(value), out result) ? result : defaultValue;
        }

        public static double ForceDouble(object value, double defaultValue)
        {
            double result;
            // Invariant culture: "2.5" gives 2.5 on any server, while "2,5" gives the default.
            return double.TryParse(ForceString(value), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        // Drops the characters that a file name may not hold, on Windows as here.
        public static string SanitizeFileName(string fileName)
        {
            return new string(ForceString(fileName).Where(c => c >= ' ' && "\\/:*?\"<>|".IndexOf(c) < 0).ToArray());
        }
    }
}
