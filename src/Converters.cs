/*
 * Converts colors between OxyPlot and WPF by copying the alpha, red, green and blue bytes
 * unchanged, so a round trip gives back the same color.
 */
using OxyPlot;
using System.Windows.Media;

namespace HTControl
{
    public static class Converters
    {
        public static Color OxyColorToColor(OxyColor oxyColor)
        {
            return Color.FromArgb(oxyColor.A, oxyColor.R, oxyColor.G, oxyColor.B);
        }

        public static OxyColor ColorToOxyColor(Color color)
        {
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
