using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace MapLib
{
    /// <summary>
    /// The colour ramps (continuous tables of 256 entries, entry 0 transparent) and the thematic
    /// tables (lists of value classes) that rasters are drawn with.
    /// </summary>
    public static class ColorTablesLib
    {
        private const int DISCRETE_RAMP_CLASSES = 20;

        #region Continuous tables

        /// <summary>
        /// The ramp the user chose for surfaces: thermal from blue (low) to red (high), or the
        /// reverse.
        /// </summary>
        public static ContinuousColorTables SelectedContinuousColorTable()
        {
            return ColorSchemeSettings.Instance.SurfaceColorSchemeV2 == LorvaLioSurfaceColorSchemesV2.BlueToRed
                ? DefaultThermalContinuousColorTable()
                : createRamp(Colors.Red, Colors.Yellow, Colors.Lime, Colors.Cyan, Colors.Blue);
        }

        public static ContinuousColorTables DefaultThermalContinuousColorTable()
        {
            return createRamp(Colors.Blue, Colors.Cyan, Colors.Lime, Colors.Yellow, Colors.Red);
        }

        /// <summary>
        /// Black to white, worked out without WPF colours: the grid tools that only mark their
        /// results with it (depressions, wetness) run where WPF does not.
        /// </summary>
        public static ContinuousColorTables DefaultGreyScaleContinuousColorTable()
        {
            var grey = new int[256];
            for (int i = 1; i < 256; i++)
            {
                grey[i] = (int)Math.Round(255.0 * (i - 1) / 254);
            }
            return new ContinuousColorTables(grey, (int[])grey.Clone(), (int[])grey.Clone());
        }

        /// <summary>
        /// Light blue for shallow water to dark blue for deep.
        /// </summary>
        public static ContinuousColorTables DefaultWaterDepthContinuousColorTable()
        {
            return createRamp(Color.FromRgb(200, 230, 255), Color.FromRgb(0, 90, 255), Color.FromRgb(0, 0, 110));
        }

        /// <summary>
        /// Greys for aspect in degrees (0 to 360): slopes facing the sun at noon, north in the
        /// southern hemisphere, are light and those facing away are dark.
        /// </summary>
        public static ContinuousColorTables GreyScaleAspectContinuousColorTableSouthernHemisphere()
        {
            return createAspectTable(true);
        }

        public static ContinuousColorTables GreyScaleAspectContinuousColorTableNorthernHemisphere()
        {
            return createAspectTable(false);
        }

        private static ContinuousColorTables createAspectTable(bool northIsLight)
        {
            var grey = new int[256];
            for (int i = 1; i < 256; i++)
            {
                double aspect = 360.0 * (i - 1) / 254;
                double cosine = Math.Cos(aspect * Math.PI / 180);
                grey[i] = (int)Math.Round(255 * (northIsLight ? 1 + cosine : 1 - cosine) / 2);
            }
            grey[0] = grey[1];
            return new ContinuousColorTables(grey, (int[])grey.Clone(), (int[])grey.Clone());
        }

        public static ContinuousColorTables CreateContinuousColorTable(Color low, Color high)
        {
            return createRamp(low, high);
        }

        /// <summary>
        /// A ramp drawing values from minimum to maximum in the colours of the thematic table.
        /// </summary>
        public static ContinuousColorTables CreateContinuousColorTablesFromColorTableList(double minimum, double maximum, List<DiscreteColorTableEntry> colorTableList)
        {
            var red = new int[256];
            var green = new int[256];
            var blue = new int[256];
            for (int i = 1; i < 256; i++)
            {
                var color = BitmapHelpers.MatchColorToDiscreteColorTable(colorTableList, minimum + (maximum - minimum) * (i - 1) / 254);
                red[i] = color.R;
                green[i] = color.G;
                blue[i] = color.B;
            }
            red[0] = red[1];
            green[0] = green[1];
            blue[0] = blue[1];
            return new ContinuousColorTables(red, green, blue);
        }

        public static ContinuousColorTables CreateContinuousColorTablesFromColorTableList(DataStatistics dataStatistics, List<DiscreteColorTableEntry> colorTableList)
        {
            return CreateContinuousColorTablesFromColorTableList(dataStatistics.Minimum, dataStatistics.Maximum, colorTableList);
        }

        public static ContinuousColorTables CreateContinuousColorTablesFromColorTableList(RasterStore rasterStore)
        {
            return CreateContinuousColorTablesFromColorTableList(rasterStore.ZStatistics, rasterStore.ColorTableList);
        }

        /// <summary>
        /// A cut/fill ramp over the raster's values: cut below zero, fill above, and on grade
        /// within half of zeroRange of zero. Default is magenta for cut, white on grade and green
        /// for fill; RedGreenBlue is red for cut, green on grade and blue for fill.
        /// </summary>
        internal static ContinuousColorTables CreateZeroBalancedContinuousColorTable(DataStatistics stats, LorvaLioCutFillColorSchemesV2 cutFillColorScheme, double zeroRange)
        {
            var red = new int[256];
            var green = new int[256];
            var blue = new int[256];
            double magnitude = Math.Max(Math.Abs(stats.Minimum), Math.Abs(stats.Maximum));
            for (int i = 1; i < 256; i++)
            {
                var color = cutFillColor(stats.Minimum + stats.Range * (i - 1) / 254, magnitude, zeroRange / 2, cutFillColorScheme == LorvaLioCutFillColorSchemesV2.RedGreenBlue);
                red[i] = color.R;
                green[i] = color.G;
                blue[i] = color.B;
            }
            red[0] = red[1];
            green[0] = green[1];
            blue[0] = blue[1];
            return new ContinuousColorTables(red, green, blue);
        }

        private static Color cutFillColor(double value, double magnitude, double onGrade, bool redGreenBlue)
        {
            if (Math.Abs(value) <= onGrade)
            {
                return redGreenBlue ? Color.FromRgb(0, 200, 0) : Colors.White;
            }
            double t = magnitude <= onGrade ? 1 : Math.Min(1, (Math.Abs(value) - onGrade) / (magnitude - onGrade));
            if (value < 0)
            {
                return redGreenBlue ? blend(Color.FromRgb(255, 190, 190), Color.FromRgb(200, 0, 0), t) : blend(Color.FromRgb(255, 200, 255), Color.FromRgb(200, 0, 200), t);
            }
            return redGreenBlue ? blend(Color.FromRgb(190, 190, 255), Color.FromRgb(0, 0, 200), t) : blend(Color.FromRgb(200, 255, 200), Color.FromRgb(0, 150, 0), t);
        }

        /// <summary>
        /// 256 entries running evenly through the colours given.
        /// </summary>
        private static ContinuousColorTables createRamp(params Color[] stops)
        {
            var red = new int[256];
            var green = new int[256];
            var blue = new int[256];
            for (int i = 1; i < 256; i++)
            {
                double position = (stops.Length - 1) * (i - 1) / 254.0;
                int stop = Math.Min(stops.Length - 2, (int)position);
                var color = blend(stops[stop], stops[stop + 1], position - stop);
                red[i] = color.R;
                green[i] = color.G;
                blue[i] = color.B;
            }
            red[0] = red[1];
            green[0] = green[1];
            blue[0] = blue[1];
            return new ContinuousColorTables(red, green, blue);
        }

        private static Color blend(Color from, Color to, double t)
        {
            return Color.FromArgb((byte)Math.Round(from.A + (to.A - from.A) * t), (byte)Math.Round(from.R + (to.R - from.R) * t),
                (byte)Math.Round(from.G + (to.G - from.G) * t), (byte)Math.Round(from.B + (to.B - from.B) * t));
        }

        #endregion

        #region Thematic tables

        public static bool DiscreteColorTablesAreValid(List<DiscreteColorTableEntry> colorTableList)
        {
            return colorTableList != null && colorTableList.Count > 0 && colorTableList.All(e => e != null && e.Minimum <= e.Maximum);
        }

        public static bool DiscreteColorTablesAreValid(RasterStore rasterStore)
        {
            return DiscreteColorTablesAreValid(rasterStore?.ColorTableList);
        }

        /// <summary>
        /// Equal classes over the raster's values, coloured from its continuous table (or the
        /// selected one) at each class middle.
        /// </summary>
        public static List<DiscreteColorTableEntry> CreateColorTableListFromContinuousColorTable(RasterStore rasterStore)
        {
            var stats = rasterStore.ZStatistics;
            var table = rasterStore.ContinuousColorTable ?? SelectedContinuousColorTable();
            var list = new List<DiscreteColorTableEntry>(DISCRETE_RAMP_CLASSES);
            double width = stats.Range / DISCRETE_RAMP_CLASSES;
            for (int i = 0; i < DISCRETE_RAMP_CLASSES; i++)
            {
                int index = 1 + (int)Math.Round(254 * (i + 0.5) / DISCRETE_RAMP_CLASSES);
                list.Add(new DiscreteColorTableEntry(stats.Minimum + i * width, stats.Minimum + (i + 1) * width,
                    table.ColorTableRed[index], table.ColorTableGreen[index], table.ColorTableBlue[index], 255));
            }
            return list;
        }

        /// <summary>
        /// One class covering every value, in the colour given.
        /// </summary>
        public static List<DiscreteColorTableEntry> CreateSingleColourColorTableList(Color color)
        {
            return new List<DiscreteColorTableEntry>
            {
                new DiscreteColorTableEntry(double.MinValue, double.MaxValue, color.R, color.G, color.B, color.A)
            };
        }

        /// <summary>
        /// Classes from -magnitude to +magnitude, steps in all: magenta for the most negative,
        /// fading to white at zero, then to green for the most positive.
        /// </summary>
        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListMagentaToGreen(double magnitude, int steps)
        {
            var list = new List<DiscreteColorTableEntry>(steps);
            double width = 2 * magnitude / steps;
            for (int i = 0; i < steps; i++)
            {
                double minimum = -magnitude + i * width;
                double middle = minimum + width / 2;
                var color = cutFillColor(middle, magnitude, 0, false);
                list.Add(new DiscreteColorTableEntry(minimum, minimum + width, color.R, color.G, color.B, 255));
            }
            return list;
        }

        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListTrimbleCutFill1StdDev(DataStatistics stats)
        {
            return createTrimbleCutFillTable(stats, 1);
        }

        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListTrimbleCutFill2StdDev(DataStatistics stats)
        {
            return createTrimbleCutFillTable(stats, 2);
        }

        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListTrimbleCutFill3StdDev(DataStatistics stats)
        {
            return createTrimbleCutFillTable(stats, 3);
        }

        /// <summary>
        /// Red for cut, green on grade and blue for fill. standardDeviations standard deviations
        /// either side of zero are split into three bands a side, the middle third of the first
        /// band on each side being on grade; values beyond fall in the outermost classes.
        /// </summary>
        private static List<DiscreteColorTableEntry> createTrimbleCutFillTable(DataStatistics stats, int standardDeviations)
        {
            double band = Math.Max(0.01, standardDeviations * stats.StandardDeviation / 3);
            double onGrade = band / 2;
            double low = Math.Min(stats.Minimum, -3 * band) - band;
            double high = Math.Max(stats.Maximum, 3 * band) + band;
            var edges = new[] { low, -2 * band - onGrade, -band - onGrade, -onGrade, onGrade, band + onGrade, 2 * band + onGrade, high };
            var list = new List<DiscreteColorTableEntry>(edges.Length - 1);
            for (int i = 0; i + 1 < edges.Length; i++)
            {
                double middle = i == 0 ? edges[1] - band : i == edges.Length - 2 ? edges[i] + band : (edges[i] + edges[i + 1]) / 2;
                var color = cutFillColor(middle, 3 * band, onGrade, true);
                list.Add(new DiscreteColorTableEntry(edges[i], edges[i + 1], color.R, color.G, color.B, 255));
            }
            return list;
        }

        /// <summary>
        /// Classes from minimum to maximum blending from lowColor to highColor along an S curve
        /// centred at the fraction midpoint of the range, so the colour changes fastest there.
        /// </summary>
        public static List<DiscreteColorTableEntry> CreateSigmoidalMonocolorTableList(int maximum, Color lowColor, Color highColor, double minimum, double midpoint)
        {
            var list = new List<DiscreteColorTableEntry>(DISCRETE_RAMP_CLASSES);
            double width = (maximum - minimum) / DISCRETE_RAMP_CLASSES;
            for (int i = 0; i < DISCRETE_RAMP_CLASSES; i++)
            {
                double fraction = (i + 0.5) / DISCRETE_RAMP_CLASSES;
                var color = blend(lowColor, highColor, 1 / (1 + Math.Exp(-10 * (fraction - midpoint))));
                list.Add(new DiscreteColorTableEntry(minimum + i * width, minimum + (i + 1) * width, color.R, color.G, color.B, color.A));
            }
            return list;
        }

        /// <summary>
        /// Water depth from 0 to 10 m: clear for the shallowest, to opaque dark blue.
        /// </summary>
        public static List<DiscreteColorTableEntry> Create10mSigmoidalWaterDepthColorTableList()
        {
            return CreateSigmoidalMonocolorTableList(10, Color.FromArgb(0, 200, 230, 255), Color.FromArgb(255, 0, 0, 110), 0, 0.2);
        }

        #endregion
    }
}
