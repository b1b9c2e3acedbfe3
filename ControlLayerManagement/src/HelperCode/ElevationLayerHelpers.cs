/*
 * Scans elevation layers and returns the lowest grid minimum as Item1 and the highest grid maximum
 * as Item2.
 */
using System;
using System.Collections.Generic;
using ControlLayerManagement.Models;

namespace ControlLayerManagement.HelperCode
{
    public class ElevationLayerHelpers
    {
        public static Tuple<double, double> GetRangeFromElevationLayers(IEnumerable<ElevationLayerVariables> listOfLayers)
        {
            // The seeds start at opposite extremes so that the first layer replaces both, and an
            // empty list returns (Double.MaxValue, Double.MinValue) unchanged.
            var maximum = Double.MinValue;
            var minimum = Double.MaxValue;

            foreach (var l in listOfLayers)
            {
                minimum = Math.Min(l.GridLayer.Stats.Minimum, minimum);
                maximum = Math.Max(l.GridLayer.Stats.Maximum, maximum);
            }

            return new Tuple<double, double>(minimum, maximum);
        }
    }
}
