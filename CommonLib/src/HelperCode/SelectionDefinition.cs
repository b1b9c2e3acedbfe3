/*
 * Serializable data holder for a selection: grower, farm and field names, UTM zone and hemisphere
 * text, pixel size, a stair-step flag, and boundaries as lists of Points.
 */
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using System;
using System.Windows;
using System.Collections.Generic;

namespace CommonLib.HelperCode
{
    [Serializable]
    public class SelectionDefinition
    {
        public string Grower { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public int UtmZone { get; set; }
        public string UtmNS { get; set; }
        public double PixelSize { get; set; }
        public bool IsStairStep { get; set; }
        public List<List<Point>> SelectionBoundaries { get; set; }
    }
}
