using System;
using System.Windows.Media;

namespace HTControl.Common
{
    public static class Util
    {
        /// <summary>
        /// A colour from "#RRGGBB", "#AARRGGBB" or a colour name; the fallback for anything else.
        /// </summary>
        public static Color ConvertColorFromString(string text, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            try
            {
                return (Color)ColorConverter.ConvertFromString(text);
            }
            catch (FormatException)
            {
                return fallback;
            }
        }
    }
}
