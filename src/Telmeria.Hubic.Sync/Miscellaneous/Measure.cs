using System;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public class Measure
    {
        private static string[] _metrics = { "", "K", "M", "G", "T", "P" };

        /// <summary>
        /// Picks the largest 1024-based prefix that keeps the value at 1 or above. 1536 gives "1.5
        /// K" plus the unit. Values of 1 or less, and values that pass the last prefix, are printed
        /// unscaled.
        /// </summary>
        public static String GetHumanFriendlyValue(double qty, int precision = 2, string unit = null)
        {
            unit = unit ?? Translations.BYTE_UNIT;
            if (qty > 1)
            {
                for (int i = 0; i < _metrics.Length; i++)
                {
                    double q = qty / Math.Pow(1024, i);
                    if (q < 1) return Math.Round(q * 1024, precision) + " " + _metrics[i - 1] + unit;
                }
            }
            return Math.Round(qty, precision) + " " + unit;
        }
    }
}
