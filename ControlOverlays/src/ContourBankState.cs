/*
 * Holds a contour bank's geometry as one start polyline and a list of stop polylines.
 */
using ControlLayerManagement.Models;
using System.Collections.Generic;
using System.Windows;

namespace ControlOverlays
{
    public class ContourBankState : GeometryState
    {
        public List<Point> StartLine;
        public List<List<Point>> StopLines;
    }
}
