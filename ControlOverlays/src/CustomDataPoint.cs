/*
 * Wraps an X/Y pair so OxyPlot series can read it through IDataPointProvider, and also gives each
 * coordinate as rounded text in the user's chosen length unit.
 */
using System;
using System.Windows;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using CommonLib.HelperCode;

namespace ControlOverlays
{
    public class CustomDataPoint : IDataPointProvider
    {
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// Treats X as meters. It converts X to the chosen length unit, rounds to two decimals so
        /// 12.3456 shows as 12.35, and appends the unit abbreviation.
        /// </summary>
        public string xWithUnit => Math.Round(Units.Meters2ChosenLengthUnits(X), 2).ToString() +
                                    Units.CurrentLengthUnitAbbreviation();
        public string yWithUnit => Math.Round(Units.Meters2ChosenLengthUnits(Y), 2).ToString() +
                                    Units.CurrentLengthUnitAbbreviation();

        /// <summary>
        /// Returns X and Y as stored, with no unit conversion.
        /// </summary>
        public DataPoint GetDataPoint()
        {
            return new DataPoint(X, Y);
        }

        public CustomDataPoint(DataPoint dPoint)
        {
            X = dPoint.X;
            Y = dPoint.Y;
        }
        public CustomDataPoint(Point dPoint)
        {
            X = dPoint.X;
            Y = dPoint.Y;
        }
    }
}
