/*
 * Offers the same color conversions as Converters, plus a fixed palette for numbering chart series
 * that is returned either as OxyPlot or WPF colors.
 */
using OxyPlot;
using System.Windows.Media;

namespace HTControl
{
    static class OxyChartsHelper
    {
        public static Color OxyColorToColor(OxyColor oxyColor)
        {
            return Color.FromArgb(oxyColor.A, oxyColor.R, oxyColor.G, oxyColor.B);
        }

        public static OxyColor ColorToOxyColor(Color color)
        {
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Looks up the palette color and converts it, so both forms agree for a given index.
        /// </summary>
        public static Color ColorByDefault(int index) {
            return OxyColorToColor(OxyColorByDefault(index));
        }

        /// <summary>
        /// Indexes 0 to 15 each map to a different named color. Any other index, negative ones
        /// included, gets Red, the same as index 4; for example, index 16 and index 4 both draw in
        /// red.
        /// </summary>
        public static OxyColor OxyColorByDefault(int index)
        {
            switch (index)
            {
                case 0:
                    return OxyColors.Green;
                case 1:
                    return OxyColors.Brown;
                case 2:
                    return OxyColors.Gray;
                case 3:
                    return OxyColors.Blue;
                case 4:
                    return OxyColors.Red;
                case 5:
                    return OxyColors.Orange;
                case 6:
                    return OxyColors.Olive;
                case 7:
                    return OxyColors.BurlyWood;
                case 8:
                    return OxyColors.DarkViolet;
                case 9:
                    return OxyColors.Fuchsia;
                case 10:
                    return OxyColors.MediumPurple;
                case 11:
                    return OxyColors.SaddleBrown;
                case 12:
                    return OxyColors.SteelBlue;
                case 13:
                    return OxyColors.MediumOrchid;
                case 14:
                    return OxyColors.MediumSeaGreen;
                case 15:
                    return OxyColors.LightCoral;
                default:
                    return OxyColors.Red;
            }
        }
    }
}
