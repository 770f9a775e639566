/*
 * Parsing uses the invariant culture, so "1.5" reads the same on any locale. Null or out-of-range
 * text also gives 0, which is indistinguishable from a parsed zero.
 */
using System.Globalization;

namespace PelteTor.Common
{
    /// <summary>
    /// 文本转数值，不是数字时返回0
    /// </summary>
    public static class AConvert
    {
        public static int ToInt32(string str)
        {
            int value;
            return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
        public static double ToDouble(string str)
        {
            double value;
            return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }
}
