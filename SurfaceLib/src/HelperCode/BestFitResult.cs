/*
 * Carries the output of a best-fit surface run: the fitted grid with its null marker and envelope,
 * plus a strip grid and per-strip segment fits. The first three are fixed at construction, while
 * the strip members can be replaced later.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    public class BestFitResult
    {
        public double[,] Grid { get; }
        public double nullValue { get; }
        public Rect Envelope { get; }
        public double[,] DirectionalStripsOfBestFitGrid { get; set; }
        /// <summary>
        /// Each double key identifies one strip and maps to the list of fitted segments along it.
        /// </summary>
        public Dictionary<double, List<StripSegmentParams>> PlaneStripParametersByStrip { get; set; }

        public BestFitResult(double[,] grid, double nullValue, Rect envelope, double[,] directionalStripsOfBestFitGrid, Dictionary<double, List<StripSegmentParams>> planeStripParametersByStrip, Stopwatch stopwatch = null)
        {
            this.Grid = grid;
            this.nullValue = nullValue;
            this.Envelope = envelope;
            this.DirectionalStripsOfBestFitGrid = directionalStripsOfBestFitGrid;
            this.PlaneStripParametersByStrip = planeStripParametersByStrip;
        }
    }
}
