/*
 * Display names for effect codes: each underscore-separated word capitalised, so "speed_up" reads
 * "Speed Up" on the overlay.
 */
using System.Globalization;
using System.Linq;

namespace PriroTia.UI
{
    public static class EffectNames
    {
        public static string Pretty(string code)
        {
            if (string.IsNullOrEmpty(code))
                return string.Empty;

            return string.Join(" ", code.Split('_')
                .Where(word => word.Length > 0)
                .Select(word => char.ToUpper(word[0], CultureInfo.InvariantCulture) + word.Substring(1)));
        }
    }
}
