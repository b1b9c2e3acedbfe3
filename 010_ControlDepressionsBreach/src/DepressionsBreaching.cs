using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommonLib.HelperCode;
using MapLib;
using SurfaceLib.HelperCode;

namespace ControlDepressionsBreach
{
    /// <summary>
    /// The breaching of DepressionsBreachEditor, apart from the editor.
    /// </summary>
    internal static class DepressionsBreaching
    {
        /// <summary>
        /// The worker's part of DepressionsBreachEditor.breachDepressions: breaches every
        /// depression of result in place until none is left; false when cancelled first.
        /// </summary>
        internal static bool Breach(RasterStoreFast result, double nullValue, BusyStatus busyStatus, BackgroundWorker worker)
        {
            // Together with yOffset, these give the eight neighbours of a cell; index i pairs
            // xOffset[i] with yOffset[i].
            var xOffset = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
            var yOffset = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };
            result.RoughenFlats();
            var depressionsFound = true;
            // Repeats until a pass finds no depressions, because breaching one can expose
            // or create others.
            while (depressionsFound)
            {
                if (busyStatus.IsCancelled)
                {
                    return false;
                }
                worker.ReportProgress(0, "Finding depressions...");
                var unfilled = result.FillDepressions((_sender, e) => worker.ReportProgress(e.ProgressPercentage, e.UserState), busyStatus.CancellationToken);
                busyStatus.CancellationToken.ThrowIfCancellationRequested();
                var (msg, outl) = result.GetDepressionsClumps(unfilled, (_sender, e) => worker.ReportProgress(e.ProgressPercentage, e.UserState));
                // The exact text returned when nothing was found is the only signal for
                // trying flat elimination. Changing that text in GetDepressionsClumps
                // silently disables this branch.
                if (msg == "No depressions were found!")
                {
                    worker.ReportProgress(0, "Eliminating flats...");
                    if (result.EliminateFlatRunClumps())
                    {
                        worker.ReportProgress(0, "Finding depressions...");
                        unfilled = result.FillDepressions((_sender, e) => worker.ReportProgress(e.ProgressPercentage, e.UserState), busyStatus.CancellationToken);
                        busyStatus.CancellationToken.ThrowIfCancellationRequested();
                        (msg, outl) = result.GetDepressionsClumps(unfilled, (_sender, e) => worker.ReportProgress(e.ProgressPercentage, e.UserState));
                    }
                }
                var outline = outl;
                // Any non-empty message, including "none found" after flat elimination,
                // ends the outer loop.
                if (!string.IsNullOrEmpty(msg))
                {
                    depressionsFound = false;
                }
                else
                {
                    var msgDepFound = "Breaching " + outl.ClumpMembers.Count.ToString() + " depressions...";
                    worker.ReportProgress(0, msgDepFound);
                    var grid = result.Grid;
                    if (string.IsNullOrEmpty(msg))
                    {
                        foreach (var kvp in result.GetDepressionOutlets(unfilled, outline))
                        {
                            busyStatus.CancellationToken.ThrowIfCancellationRequested();
                            var members = outline.ClumpMembers[kvp.Key];
                            var start = result.Envelope.GetGridLocation(grid, kvp.Value);
                            var breachPath = new List<Point<int>> { start };
                            var currValue = grid[start.X, start.Y];
                            var firstValue = currValue;
                            var keepGoing = true;
                            while (keepGoing)
                            {
                                busyStatus.CancellationToken.ThrowIfCancellationRequested();
                                var newLocation = start; // default to the current location
                                var newValue = currValue;
                                keepGoing = false;
                                for (var i = 0; i < 8; i++)
                                {
                                    // make sure we're in bounds
                                    if ((start.X + xOffset[i] >= 0) && (start.Y + yOffset[i] >= 0) && (start.X + xOffset[i] < outline.ColumnCount) && (start.Y + yOffset[i] < outline.RowCount))
                                    {
                                        var neighbor = new Point<int>(start.X + xOffset[i], start.Y + yOffset[i]);
                                        var rowMajorIdx = BitArray2D.GetRowMajorOrderIndex(outline.ColumnCount, outline.RowCount, neighbor.X,
                                            neighbor.Y);

                                        // Uses <= against the best value found so far, so
                                        // among equal lowest neighbours the last one in
                                        // offset order wins. Only cells of this depression
                                        // are considered.
                                        if ((grid[neighbor.X, neighbor.Y] <= newValue) && members.Contains((int) rowMajorIdx))
                                        {
                                            newLocation = neighbor;
                                            newValue = grid[newLocation.X, newLocation.Y];
                                            keepGoing = true;
                                        }
                                    }
                                }

                                if (keepGoing)
                                {
                                    if (newValue == currValue)
                                    {
                                        // Lowers an equal-height step by 0.001 so each step
                                        // strictly descends and the walk cannot cycle
                                        // between flat cells.
                                        grid[newLocation.X, newLocation.Y] -= 0.001; // guarantee that the new value is less than the current value
                                    }

                                    breachPath.Add(newLocation);
                                    start = newLocation;
                                    currValue = grid[newLocation.X, newLocation.Y];
                                    // firstValue follows the walk, so it ends as the
                                    // lowest value reached inside the depression.
                                    firstValue = currValue;
                                }
                                else if (breachPath.Count == 1) // we've backed our way into a corner
                                {
                                    var minValue = double.MaxValue;
                                    var newStart = new Point<int>();
                                    for (var i = 0; i < 8; i++)
                                    {
                                        // make sure we're in bounds
                                        if ((start.X + xOffset[i] >= 0) && (start.Y + yOffset[i] >= 0) && (start.X + xOffset[i] < outline.ColumnCount) && (start.Y + yOffset[i] < outline.RowCount))
                                        {
                                            var neighbor = new Point<int>(start.X + xOffset[i], start.Y + yOffset[i]);
                                            var rowMajorIdx = BitArray2D.GetRowMajorOrderIndex(outline.ColumnCount, outline.RowCount, neighbor.X,
                                                neighbor.Y);
                                            if (members.Contains((int)rowMajorIdx))
                                            {
                                                if (grid[neighbor.X, neighbor.Y] < minValue)
                                                {
                                                    minValue = grid[neighbor.X, neighbor.Y];
                                                    newStart = neighbor;
                                                }
                                            }
                                        }
                                    }

                                    // If no neighbour is a member, newStart stays at (0,0)
                                    // and that cell is overwritten.
                                    grid[newStart.X, newStart.Y] = firstValue;
                                    breachPath.Add(newStart);
                                }
                            }

                            if (breachPath.Count != 0)
                            {
                                // Now backup to a point where the surface is not elevated by the depression (or another)
                                start = result.Envelope.GetGridLocation(grid, kvp.Value);
                                var breachPath2 = new List<Point<int>> { start };
                                currValue = grid[start.X, start.Y];
                                keepGoing = true;
                                var foundMapEdge = false;
                                while (keepGoing)
                                {
                                    busyStatus.CancellationToken.ThrowIfCancellationRequested();
                                    var newLocation = start; // default to the current location
                                    var newValue = currValue;
                                    keepGoing = false;
                                    for (var i = 0; i < 8; i++)
                                    {
                                        // make sure we're in bounds
                                        if ((start.X + xOffset[i] < 0) || (start.Y + yOffset[i] < 0) || (start.X + xOffset[i] >= outline.ColumnCount) || (start.Y + yOffset[i] >= outline.RowCount))
                                        {
                                            // The edge of the grid counts as an exit; the
                                            // current cell is clamped down to firstValue so flow
                                            // can leave there.
                                            if (currValue > firstValue)
                                            {
                                                grid[start.X, start.Y] = firstValue;
                                            }

                                            keepGoing = false;
                                            foundMapEdge = true;
                                            break;
                                        }
                                        else
                                        {
                                            var neighbor = new Point<int>(start.X + xOffset[i], start.Y + yOffset[i]);
                                            // Cells already on this path are skipped, which
                                            // keeps the walk from revisiting them.
                                            if (!breachPath2.Contains(neighbor))
                                            {
                                                if (grid[neighbor.X, neighbor.Y] == nullValue)
                                                {
                                                    if (currValue > firstValue)
                                                    {
                                                        grid[start.X, start.Y] = firstValue;
                                                    }

                                                    keepGoing = false;
                                                    foundMapEdge = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    var rowMajorIdx = BitArray2D.GetRowMajorOrderIndex(outline.ColumnCount, outline.RowCount, neighbor.X,
                                                        neighbor.Y);
                                                    // Here the test is strict <, unlike the inner walk,
                                                    // so an equal neighbour is never taken and flat
                                                    // ground outside stops the walk.
                                                    if (!members.Contains((int)rowMajorIdx) && (grid[neighbor.X, neighbor.Y] < newValue))
                                                    {
                                                        newLocation = neighbor;
                                                        newValue = grid[newLocation.X, newLocation.Y];
                                                        keepGoing = true;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (foundMapEdge)
                                    {
                                        foundMapEdge = false;
                                        break;
                                    }
                                    else if (keepGoing)
                                    {
                                        if (newValue == currValue)
                                        {
                                            grid[newLocation.X, newLocation.Y] -= 0.001; // guarantee that the new value is less than the current value
                                        }

                                        breachPath2.Add(newLocation);
                                        start = newLocation;
                                        currValue = grid[newLocation.X, newLocation.Y];
                                        // The walk stops once it is below the depression
                                        // floor, because the water can drain from there.
                                        if (currValue < firstValue)
                                        {
                                            break;
                                        }
                                    }
                                }

                                // The inner path is reversed so the breach runs from the
                                // depression floor out through the outlet. The outlet is
                                // skipped in breachPath2 because it is already included.
                                breachPath.Reverse();
                                if (breachPath2.Count > 1)
                                {
                                    breachPath.AddRange(breachPath2.Skip(1).ToList<Point<int>>());
                                }

                                // interpolate the breach path so that its values go
                                // between the starting value (highest first point) 
                                // and the end value (lowest last point).
                                var start2 = grid[breachPath[0].X, breachPath[0].Y];
                                var end2 = grid[breachPath[breachPath.Count - 1].X, breachPath[breachPath.Count - 1].Y];
                                // This guarantees a strictly falling profile. If the exit
                                // is not lower, it is set 0.01 below the start.
                                if (end2 >= start2)
                                {
                                    end2 = start2 - 0.01;
                                }

                                // Spreads the drop evenly along the path. For example,
                                // with start2=10, end2=7 and 4 points, the increment is 1
                                // and the cells become 9, 8 and 7. A single-point path
                                // divides by zero, giving infinity, but the loop body then
                                // never runs.
                                var increment = (start2 - end2) / (breachPath.Count - 1);
                                var prevValue = start2;
                                foreach (var point in breachPath.Skip(1))
                                {
                                    prevValue -= increment;
                                    grid[point.X, point.Y] = prevValue;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }
    }
}
