/*
 * Builds histogram bins for rasters, value lists and point sets, giving each bin a representative
 * value, a rounded display value, a color, an accumulated area and a percent of total area. For a
 * raster, MakeBins(rasterStore) chooses a strategy: one bin per data-index code if an index
 * exists, else bins from a valid discrete color table (equal-width bins if it has over 100
 * entries), else 45 equal-width bins. Display values go through roundBinValue, and the raster and
 * list paths raise any bin percent below 0.1 to 0.1. The point overloads bucket by X and feed Y
 * into MeanValueHistogramBin. CopyAndFillExistingDataLegendBins refills existing bins from new
 * values, and GetModeFromHistogramBins reports the bin with the largest percent.
 */
using CommonLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;

namespace MapLib
{
    /// <summary>
    /// Holds no fields; every member is static, so calls share no state.
    /// </summary>
    public class MakeHistogramBins
    {
        /// <summary>
        /// A data index takes precedence over any color table, so an indexed raster always gets
        /// index bins even when its discrete table is valid.
        /// </summary>
        public static ObservableCollection<HistogramBin> MakeBins<T>(T rasterStore) where T : RasterStore, new()
        {
            ObservableCollection<HistogramBin> returnCollection;
            if (rasterStore.DataIndex != null && rasterStore.DataIndex.Count > 0)
            {
                returnCollection = MakeIndexedBins(rasterStore);
            }
            else if (ColorTablesLib.DiscreteColorTablesAreValid(rasterStore))
            {
                // create bins from color tables
                if (rasterStore.ColorTableList.Count > 100)
                {
                    // A discrete table with more than 100 entries gets 100 equal-width bins with a
                    // fixed count. Each bin's color is still looked up in that table by the bin's
                    // rounded value.
                    returnCollection = MakeBins(rasterStore, 100, false);
                }
                else
                {
                    // A table of 100 entries or fewer gets one bin per entry that overlaps the
                    // data range.
                    returnCollection = MakeBins(rasterStore, rasterStore.ColorTableList);
                }
            }
            else
            {
                // With no index and no valid discrete table, the result is 45 bins. They are
                // equal-width unless the range is zero, which switches to unique-value bins below.
                returnCollection = MakeBins(rasterStore, 45, false);
            }
            return returnCollection;
        }

        /// <summary>
        /// Returns one bin per sorted distinct non-null value when the count may vary and there are
        /// at most numBins distinct values. Otherwise it returns numBins equal-width bins, starting
        /// at the minimum, each (max - min) / numBins wide.
        /// </summary>
        public static ObservableCollection<HistogramBin> MakeBins<T>(T rasterStore, int numBins, bool binCountCanVary) where T : RasterStore, new()
        {
            var grid = rasterStore.GetGrid();
            var cellHeight = rasterStore.CellHeight;
            var cellWidth = rasterStore.CellWidth;
            double areaOfEachCell;
            // BinArea is summed in cell-area units, so every cell counts as height times width.
            areaOfEachCell = cellHeight * cellWidth;

            var csvStats = rasterStore.ZStatistics;
            var count = csvStats.Count;
            var sum = csvStats.Sum;
            var sumOfSquares = csvStats.SumOfSquares;
            var minValue = csvStats.Minimum;
            var maxValue = csvStats.Maximum;
            var valueRange = csvStats.Range;

            // The equal-width index divides by maxValue - minValue. A zero range therefore forces
            // the unique-value path, where a single distinct value becomes a single bin.
            if (valueRange == 0)
            {
                binCountCanVary = true; //otherwise error
            }

            int nrows = grid.GetLength(0);
            int ncolumns = grid.GetLength(1);
            var nullVal = rasterStore.NullValue;

            //see if bins can be equal to unique values
            bool binsAreValues;
            List<double> uniqueValues = new List<double>();
            if (binCountCanVary)
            {
                var distinctValues = new HashSet<double>();
                for (int j = 0; j < nrows; j++)
                {
                    for (int k = 0; k < ncolumns; k++)
                    {
                        // Double.CompareTo reports NaN as equal to NaN, so this excludes cells
                        // matching the null value even when that value is NaN.
                        var comparisonWithNull = grid[j, k].CompareTo(nullVal);
                        if (comparisonWithNull != 0)
                        {
                            if (!distinctValues.Contains(grid[j, k]))
                            {
                                distinctValues.Add(grid[j, k]);
                            }
                        }
                    }
                }

                // For example, 7 distinct values with numBins 45 give 7 bins. The list is sorted,
                // so bin order follows ascending value.
                if (distinctValues.Count <= numBins)
                {
                    numBins = distinctValues.Count;
                    binsAreValues = true;
                    uniqueValues = new List<double>(distinctValues);
                    uniqueValues.Sort();
                }
                else
                {
                    binsAreValues = false;
                }
            }
            else
            {
                binsAreValues = false;
            }

            var bins = new List<HistogramBin>();
            for (var i = 0; i < numBins; i++)
            {
                bins.Add(new HistogramBin());
                if (binsAreValues)
                {
                    bins[i].BinValueActual = uniqueValues[i];
                    bins[i].BinValue = roundBinValue(uniqueValues[i], valueRange);
                }
                else
                {
                    // Sets the lower edge of bin i. With min 10, max 100 and 45 bins the width is
                    // 2, so bin 3 starts at 16.
                    bins[i].BinValueActual = minValue + i * (maxValue - minValue) / numBins;
                    bins[i].BinValue = roundBinValue(minValue + i * (maxValue - minValue) / numBins, valueRange);
                }

                Color matchingColor;
                // Without a discrete table, the color comes from scaling the unrounded value
                // against range and minimum into the continuous table. With a discrete table, the
                // color is matched by the rounded BinValue.
                if (rasterStore.ColorTableList == null || rasterStore.ColorTableList.Count == 0)
                {
                    var grayScale = BitmapHelpers.ScaledValue(bins[i].BinValueActual, valueRange, minValue);
                    matchingColor = BitmapHelpers.MatchColorToContinuousColorTable(rasterStore.ContinuousColorTable, grayScale);
                }
                else
                {
                    matchingColor = BitmapHelpers.MatchByteColorToDiscreteColorTable(rasterStore.ColorTableList, bins[i].BinValue);
                }

                bins[i].BinColor = new SolidColorBrush(matchingColor);
            }

            //add up areas by bin
            for (int j = 0; j < nrows; j++)
            {
                for (int k = 0; k < ncolumns; k++)
                {
                    // Only cells inside the statistics range are counted, so a null value lying
                    // outside that range is skipped here.
                    if (grid[j, k] >= minValue && grid[j, k] <= maxValue)
                    {
                        var val = grid[j, k];
                        int index;
                        if (binsAreValues)
                        {
                            // The match is exact. An in-range cell left out of the distinct set,
                            // such as one equal to the null value, gets -1 and is then moved to
                            // bin 0.
                            index = uniqueValues.IndexOf(val);
                        }
                        else
                        {
                            // Example: min 0, max 90, 45 bins. A value of 33 gives floor(16.5) =
                            // 16, and the maximum 90 gives 45, which the clamp lowers to 44 so the
                            // maximum falls into the last bin.
                            index = (int)Math.Min(Math.Floor(numBins * (val - minValue) / (maxValue - minValue)), bins.Count - 1);
                        }

                        // Any negative index is placed in the first bin rather than dropped.
                        if (index < 0)
                        {
                            index = 0;
                        }

                        bins[index].BinArea += areaOfEachCell;
                    }
                }
            }

            for (var i = 0; i < numBins; i++)
            {
                // The divisor is the statistics count times cell area, not the sum of BinArea.
                // Because of the 0.1 floor on empty or tiny bins, the percents can add up to
                // slightly more than 100.
                bins[i].BinAreaPercent = 100.0 * bins[i].BinArea / (count * areaOfEachCell);
                if (bins[i].BinAreaPercent < 0.1)
                {
                    bins[i].BinAreaPercent = 0.1;
                }
            }

            return new ObservableCollection<HistogramBin>(bins);
        }

        /// <summary>
        /// Applies the same two modes as the raster overload to a flat list of values, with areas
        /// in pixelArea units. A zero range does not switch modes here, so the caller's
        /// binCountCanVary alone decides.
        /// </summary>
        public static ObservableCollection<HistogramBin> MakeBins(List<double> values, DataStatistics stats, ContinuousColorTables continuousColorTables, List<DiscreteColorTableEntry> colortableList, double pixelArea, int numBins, bool binCountCanVary)
        {
            double sum = stats.Sum;
            double sumOfSquares = stats.SumOfSquares;
            double minValue = stats.Minimum;
            double maxValue = stats.Maximum;
            var range = stats.Range;

            //determine the unique values
            var uniqueVals = new Hashtable();
            var uniqueValsList = new List<double>();
            // Keys are boxed doubles, so equal values share one entry. The per-value tallies are
            // kept, but only the keys are used afterward.
            for (var i = 0; i < values.Count; i++)
            {
                if (uniqueVals.ContainsKey(values[i]))
                {
                    var count = (int)uniqueVals[values[i]];
                    uniqueVals[values[i]] = count + 1;
                }
                else
                {
                    uniqueVals[values[i]] = 1;
                }
            }

            //see if value should be plain values
            bool valuesArePlainValues;
            // The non-short-circuit & still needs both conditions: the distinct count must fit in
            // numBins and the caller must allow the count to vary.
            if (uniqueVals.Count <= numBins & binCountCanVary)
            {
                numBins = uniqueVals.Count;
                valuesArePlainValues = true;

                //be sure to add the unique vals in sorted order
                var myEnumerator = uniqueVals.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    // Hashtable enumeration order is unspecified, so the keys are unboxed into a
                    // list and sorted on the next line.
                    uniqueValsList.Add(Convert.ToDouble(myEnumerator.Key));
                }

                uniqueValsList.Sort();
            }
            else
            {
                valuesArePlainValues = false;
            }

            var bins = new List<HistogramBin>();
            for (var i = 0; i < numBins; i++)
            {
                bins.Add(new HistogramBin());
                if (valuesArePlainValues)
                {
                    bins[i].BinValueActual = uniqueValsList[i];
                    bins[i].BinValue = roundBinValue(uniqueValsList[i], range);
                }
                else
                {
                    bins[i].BinValueActual = minValue + i * (maxValue - minValue) / numBins;
                    bins[i].BinValue = roundBinValue(minValue + i * (maxValue - minValue) / numBins, range);
                }

                if (colortableList == null || colortableList.Count == 0)
                {
                    var grayScale = BitmapHelpers.ScaledValue(bins[i].BinValueActual, range, minValue);
                    Color matchingColor = BitmapHelpers.MatchColorToContinuousColorTable(continuousColorTables, grayScale);
                    bins[i].BinColor = new SolidColorBrush(matchingColor);
                }
                else
                {
                    // The discrete table here is matched to a brush by the unrounded
                    // BinValueActual, whereas the raster overloads match by the rounded BinValue.
                    bins[i].BinColor = BitmapHelpers.MatchBrushToDiscreteColorTable(colortableList, bins[i].BinValueActual);
                }
            }

            //add up areas by bin
            for (var i = 0; i < values.Count; i++)
            {
                // Every value is counted, with no range or null filtering. In unique-value mode
                // IndexOf always finds the value, because every value became a key.
                var val = values[i];
                int index;
                if (valuesArePlainValues)
                {
                    index = uniqueValsList.IndexOf(val);
                }
                else
                {
                    // Example: min 0, max 10, 5 bins. A value of 7 gives floor(3.5) = 3, and 10
                    // gives 5, which is clamped to 4.
                    index = (int)Math.Min(Math.Floor(numBins * (val - minValue) / (maxValue - minValue)), bins.Count - 1);
                }

                if (index < 0)
                {
                    index = 0;
                }

                bins[index].BinArea += pixelArea;
            }

            for (var i = 0; i < numBins; i++)
            {
                // Percents are taken against values.Count times pixelArea, so without the 0.1
                // floor they would add up to 100.
                bins[i].BinAreaPercent = 100.0 * bins[i].BinArea / (values.Count * pixelArea);
                if (bins[i].BinAreaPercent < 0.1)
                {
                    bins[i].BinAreaPercent = 0.1;
                }
            }

            return new ObservableCollection<HistogramBin>(bins);
        }

        /// <summary>
        /// Splits the X range into numBins equal-width bins and feeds each point's Y into the bin
        /// holding its X, so each bin can report a mean of Y. No unique-value mode is offered.
        /// </summary>
        public static ObservableCollection<MeanValueHistogramBin> MakeBins(List<Point> points, int numBins)
        {
            var valuesOnly = new List<double>();
            foreach (var point in points)
            {
                valuesOnly.Add(point.X);
            }

            // Statistics are computed over X only. Only the minimum, maximum and range take part
            // in the binning.
            var stats = new DataStatistics(valuesOnly);
            var count = stats.Count;
            var sum = stats.Sum;
            var sumOfSquares = stats.SumOfSquares;
            var minValue = stats.Minimum;
            var maxValue = stats.Maximum;
            var bins = new List<MeanValueHistogramBin>();
            for (var i = 0; i < numBins; i++)
            {
                bins.Add(new MeanValueHistogramBin());
                bins[i].BinValueActual = minValue + i * (maxValue - minValue) / numBins;
                bins[i].BinValue = roundBinValue(minValue + i * (maxValue - minValue) / numBins, stats.Range); //adjust based on range
            }

            //add up areas by bin
            foreach (var point in points)
            {
                var x = point.X;
                var val = point.Y;
                // This is the same floor-and-clamp as the other overloads. For example, X range
                // 0–100 with 4 bins puts X = 60 in bin 2 and X = 100 in bin 3.
                var index = (int)Math.Min(Math.Floor(numBins * (x - minValue) / (maxValue - minValue)), bins.Count - 1);
                if (index < 0)
                {
                    index = 0;
                }

                // Adds Y to the bin's accumulation; the bin's own code handles it from there.
                bins[index].AddValue(val);
            }

            return new ObservableCollection<MeanValueHistogramBin>(bins);
        }

        /// <summary>
        /// Builds one bin per discrete color-table entry that overlaps [min, max]. Each bin takes
        /// the entry's own color, and its value is the midpoint of the entry's overlap with the
        /// data range.
        /// </summary>
        public static ObservableCollection<HistogramBin> MakeBins<T>(T rasterStore, List<DiscreteColorTableEntry> colorTableList) where T : RasterStore, new()
        {
            double[,] grid = rasterStore.GetGrid();
            double cellHeight = rasterStore.CellHeight;
            double cellWidth = rasterStore.CellWidth;
            double areaOfEachCell = cellHeight * cellWidth;

            DataStatistics csvStats = rasterStore.ZStatistics;
            int count = csvStats.Count;
            double sum = csvStats.Sum;
            double sumOfSquares = csvStats.SumOfSquares;
            double minValue = csvStats.Minimum;
            double maxValue = csvStats.Maximum;
            var valueRange = csvStats.Range;

            var nrows = grid.GetLength(0);
            var ncolumns = grid.GetLength(1);
            var nullVal = rasterStore.NullValue;

            // filter the color table to only those entries that are between the range of min and max of the values
            var colorTableFiltered = new List<DiscreteColorTableEntry>(colorTableList.Count);
            // The list must be non-empty, since indexing element 0 of an empty list throws. A
            // first class starting at 0 is widened to negative infinity, and this change stays in
            // the caller's list.
            if (colorTableList[0].Minimum == 0)
            {
                colorTableList[0].Minimum = double.NegativeInfinity;
            }
            foreach (var currentEntry in colorTableList)
            {
                // The inclusive overlap test keeps an entry that touches the data range only at
                // one endpoint.
                if (currentEntry.Maximum >= minValue && currentEntry.Minimum <= maxValue)
                {
                    colorTableFiltered.Add(currentEntry);
                }
            }

            //add bins for each class in the color table
            var bins = new List<HistogramBin>(colorTableList.Count);
            foreach (DiscreteColorTableEntry currentEntry in colorTableFiltered)
            {
                var newbin = new HistogramBin
                {
                    BinColor = new SolidColorBrush(Color.FromArgb((byte)(currentEntry.Opacity), (byte)(currentEntry.Red), (byte)(currentEntry.Green), (byte)(currentEntry.Blue)))
                };

                //set the bin value
                if (currentEntry.Minimum < minValue)
                {
                    // For an entry reaching below the data minimum, the midpoint uses the minimum
                    // and the clipped maximum. For example, entry -inf..20 with data 10..100 gives
                    // 15.
                    newbin.BinValueActual = (minValue + Math.Min(currentEntry.Maximum, maxValue)) / 2;
                }
                else if (currentEntry.Maximum > maxValue)
                {
                    // For an entry reaching above the data maximum, the midpoint is taken between
                    // the entry minimum and the data maximum. For example, entry 80..200 with data
                    // max 100 gives 90.
                    newbin.BinValueActual = (currentEntry.Minimum + maxValue) / 2;
                }
                else
                {
                    newbin.BinValueActual = (currentEntry.Minimum + currentEntry.Maximum) / 2;
                }

                newbin.BinValue = roundBinValue(newbin.BinValueActual, valueRange);
                bins.Add(newbin);
            }

            //add up cell areas for each a bin
            for (var j = 0; j < nrows; j++)
            {
                for (var k = 0; k < ncolumns; k++)
                {
                    var val = grid[j, k];

                    //don't use no data value
                    if ((val < minValue) || (val > maxValue))
                    {
                        continue;
                    }

                    // Bins were built from colorTableFiltered in the same order, so the returned
                    // index names the matching bin. A value in a gap between classes goes to the
                    // closest lower class.
                    var index = indexOfColorTableEntry(colorTableFiltered, val);
                    // At least one entry must overlap the data range; otherwise bins is empty and
                    // this access throws.
                    bins[index].BinArea += areaOfEachCell;
                }
            }

            // add the area as a percent of total area in raster
            var numBins = bins.Count;
            for (var i = 0; i < numBins; i++)
            {
                bins[i].BinAreaPercent = 100.0 * bins[i].BinArea / (count * areaOfEachCell);
                if (bins[i].BinAreaPercent < 0.1)
                {
                    bins[i].BinAreaPercent = 0.1;
                }
            }

            return new ObservableCollection<HistogramBin>(bins);
        }

        /// <summary>
        /// Makes one bin per DataIndex entry, in the index's order. Each entry's value, cast to
        /// int, is a cell code, and its key becomes the bin title; a bin's area is its cell count
        /// times cell area.
        /// </summary>
        public static ObservableCollection<HistogramBin> MakeIndexedBins<T>(T rasterStore) where T : RasterStore, new()
        {
            #region initialization

            var grid = rasterStore.GetGrid();
            var cellHeight = rasterStore.CellHeight;
            var cellWidth = rasterStore.CellWidth;
            var areaOfEachCell = cellHeight * cellWidth;

            var csvStats = rasterStore.ZStatistics;
            var count = csvStats.Count;
            var sum = csvStats.Sum;
            var sumOfSquares = csvStats.SumOfSquares;
            var minValue = csvStats.Minimum;
            var maxValue = csvStats.Maximum;
            var valueRange = csvStats.Range;

            var numBins = rasterStore.DataIndex.Count();
            var nrows = grid.GetLength(0);
            var ncolumns = grid.GetLength(1);
            var nullVal = rasterStore.NullValue;
            #endregion

            //count cell values from each index and make dictionary of bins
            var areaCounts = new Dictionary<int, int>();
            var indexes = new List<int>();
            foreach (var di in rasterStore.DataIndex)
            {
                // Dictionary.Add throws if two index entries share the same integer code.
                areaCounts.Add((int)di.Value, 0);
                indexes.Add((int)di.Value);
            }

            for (var row = 0; row < nrows; row++)
            {
                for (var col = 0; col < ncolumns; col++)
                {
                    if (grid[row, col] >= minValue && grid[row, col] <= maxValue) //check for nulls
                    {
                        // The cell value is truncated to an int before lookup. An in-range cell
                        // whose code is not in DataIndex causes a KeyNotFoundException.
                        areaCounts[(int)grid[row, col]]++;
                    }
                }
            }

            var bins = new List<HistogramBin>();
            for (var i = 0; i < numBins; i++)
            {
                bins.Add(new HistogramBin());
                bins[i].BinValueActual = indexes[i];
                bins[i].BinValue = (double)indexes[i];
                bins[i].BinArea = areaCounts[indexes[i]] * areaOfEachCell;
                // The title is the key of the first index entry carrying this bin's code.
                bins[i].BinTitle = rasterStore.DataIndex.Where(di => di.Value == indexes[i]).FirstOrDefault().Key;
                Color matchingColor;
                if (rasterStore.ColorTableList == null || rasterStore.ColorTableList.Count == 0)
                {
                    var grayScale = BitmapHelpers.ScaledValue(bins[i].BinValueActual, valueRange, minValue);
                    matchingColor = BitmapHelpers.MatchColorToContinuousColorTable(rasterStore.ContinuousColorTable, grayScale);
                }
                else
                {
                    // With a discrete table, colors are matched by the integer code itself.
                    matchingColor = BitmapHelpers.MatchByteColorToDiscreteColorTable(rasterStore.ColorTableList, bins[i].BinValue);
                }

                bins[i].BinColor = new SolidColorBrush(matchingColor);
            }

            for (var i = 0; i < numBins; i++)
            {
                // The divisor is the statistics count times cell area. Codes with no cells still
                // get 0.1 percent.
                bins[i].BinAreaPercent = 100.0 * bins[i].BinArea / (count * areaOfEachCell);
                if (bins[i].BinAreaPercent < 0.1)
                {
                    bins[i].BinAreaPercent = 0.1;
                }
            }

            return new ObservableCollection<HistogramBin>(bins);
        }

        /// <summary>
        /// Returns the first class containing val. Otherwise it returns the last class whose
        /// maximum is at or below val, or 0 when no class has such a maximum.
        /// </summary>
        private static int indexOfColorTableEntry(List<DiscreteColorTableEntry> colorTableList, double val)
        {
            // Example: classes [0,10], [20,30], [40,50] and val 35. No class contains it, but 35
            // is at or above the maxima 10 and 30, so the method returns 1. A value below every
            // class returns 0.
            var runningIndexOfClosest = 0;
            var runningIndex = 0;
            foreach (var currentEntry in colorTableList)
            {
                if (val >= currentEntry.Minimum && val <= currentEntry.Maximum)
                {
                    return runningIndex;
                }

                if (val >= currentEntry.Maximum)
                {
                    runningIndexOfClosest = runningIndex;
                }

                runningIndex++;
            }

            return runningIndexOfClosest;
        }

        /// <summary>
        /// Each entry of classBoundList is a class whose X is the inclusive lower bound and Y the
        /// inclusive upper bound. Points go to a class by their X, and their Y values are
        /// accumulated in that class's bin.
        /// </summary>
        public static ObservableCollection<MeanValueHistogramBin> MakeBins(List<Point> points, List<Point> classBoundList)
        {
            #region first analyze the data
            var valuesOnly = new List<double>();
            foreach (var point in points)
            {
                valuesOnly.Add(point.X);
            }

            var stats = new DataStatistics(valuesOnly);
            var count = stats.Count;
            var sum = stats.Sum;
            var sumOfSquares = stats.SumOfSquares;
            var minValue = stats.Minimum;
            var maxValue = stats.Maximum;
            #endregion

            #region make the histogram bins
            var bins = new List<MeanValueHistogramBin>();
            for (var i = 0; i < classBoundList.Count; i++)
            {
                bins.Add(new MeanValueHistogramBin());
            }

            foreach (var point in points)
            {
                var x = point.X;
                var val = point.Y;
                // The first class containing X wins, so a value on a shared boundary goes to the
                // lower class. Points outside every class are dropped.
                for (var i = 0; i < classBoundList.Count; i++)
                {
                    if (x >= classBoundList[i].X && x <= classBoundList[i].Y)
                    {
                        bins[i].AddValue(val);
                        break;
                    }
                }
            }

            for (var i = 0; i < classBoundList.Count; i++)
            {
                // An open lower class takes the data minimum as its representative value, and an
                // open upper class takes the data maximum.
                if (classBoundList[i].X == double.NegativeInfinity)
                {
                    bins[i].BinValueActual = stats.Minimum;
                }
                else if (classBoundList[i].Y == double.PositiveInfinity)
                {
                    bins[i].BinValueActual = stats.Maximum;
                }
                else
                {
                    // A closed class takes the first X in input order that lies inside it, not the
                    // smallest. If no X falls inside, BinValueActual is left unassigned here.
                    foreach (var d in valuesOnly)
                    {
                        if (d >= classBoundList[i].X && d <= classBoundList[i].Y)
                        {
                            bins[i].BinValueActual = d;
                            break;
                        }
                    }
                }

                // BinValue is the one-based class number, not a data value.
                bins[i].BinValue = i + 1;
            }
            #endregion

            return new ObservableCollection<MeanValueHistogramBin>(bins);
        }

        /// <summary>
        /// Makes one bin per distinct X, sorted ascending, and feeds every point's Y into the bin
        /// for its X. Bins are numbered from 1 in BinValue.
        /// </summary>
        public static ObservableCollection<MeanValueHistogramBin> MakeBins(List<Point> points)
        {
            var valuesOnly = new List<double>();
            var uniqueX = new List<double>();

            //=======================================first analyze the data ==============================================
            foreach (var point in points)
            {
                valuesOnly.Add(point.X);
                if (!uniqueX.Contains(point.X))
                {
                    uniqueX.Add(point.X);
                }
            }

            uniqueX.Sort();

            var stats = new DataStatistics(valuesOnly);
            var count = stats.Count;
            var sum = stats.Sum;
            var sumOfSquares = stats.SumOfSquares;
            var minValue = stats.Minimum;
            var maxValue = stats.Maximum;

            //==============================make the histogram bins=================================================================
            var bins = new List<MeanValueHistogramBin>();
            for (var i = 0; i < uniqueX.Count; i++)
            {
                bins.Add(new MeanValueHistogramBin());
                bins[i].BinValueActual = uniqueX[i];
                bins[i].BinValue = i + 1;
            }

            foreach (var point in points)
            {
                // Every X was added to uniqueX above, so IndexOf always finds it.
                var index = uniqueX.IndexOf(point.X);
                bins[index].AddValue(point.Y);
            }

            return new ObservableCollection<MeanValueHistogramBin>(bins);
        }

        /// <summary>
        /// Chooses decimals from the range: above 100 gives 0, above 10 gives 1, above 1 gives 2,
        /// and otherwise 3. For example, 12.3456 with range 50 becomes 12.3. Math.Round rounds
        /// midpoints to even.
        /// </summary>
        private static double roundBinValue(double val, double range)
        {
            if (range > 100)
            {
                val = Math.Round(val, 0);
            }
            else if (range > 10)
            {
                val = Math.Round(val, 1);
            }
            else if (range > 1)
            {
                val = Math.Round(val, 2);
            }
            else
            {
                val = Math.Round(val, 3);
            }

            return val;
        }

        /// <summary>
        /// //this copies bins with the same values but sets the area to zero
        /// </summary>
        public static ObservableCollection<HistogramBin> CopyAndFillExistingDataLegendBins(ObservableCollection<HistogramBin> bins, List<double> listOfValues, double pixelArea)
        {
            // Each copy keeps the value, color, title and actual value of its source bin, so only
            // areas and percents differ from the input.
            var newBins = new List<HistogramBin>();
            foreach (var bin in bins)
            {
                newBins.Add(new HistogramBin(bin.BinValue, bin.BinColor, 0.0) { BinTitle = bin.BinTitle, BinValueActual = bin.BinValueActual });
            }

            //add area from each data listOfValues to the nearest bin
            foreach (var val in listOfValues)
            {
                // Nearest means closest to the rounded BinValue. Ties go to the earlier bin: with
                // bins 10 and 20, a value of 15 is added to bin 10. Min throws if bins is empty.
                var minDistance = newBins.Min(x => Math.Abs(x.BinValue - val));
                // The distance expression matches the one used for the minimum, so First always
                // finds a bin.
                newBins.First(x => Math.Abs(x.BinValue - val) == minDistance).BinArea += pixelArea;
            }

            // calc percent
            foreach (var bin in newBins)
            {
                // No 0.1 floor is applied here. An empty listOfValues gives 0 / 0, which is NaN.
                bin.BinAreaPercent = 100.0 * bin.BinArea / (listOfValues.Count * pixelArea);
            }

            return new ObservableCollection<HistogramBin>(newBins);
        }

        /// <summary>
        /// The mode is the bin with the largest percent. OrderByDescending is stable, so on ties
        /// the earliest bin wins, and an empty collection makes First throw.
        /// </summary>
        public static string GetModeFromHistogramBins<T>(ObservableCollection<HistogramBin> bins, T rasterStore) where T : RasterStore, new()
        {
            // need to calculate this for each new copy of the histogram
            var mode = bins.OrderByDescending(x => x.BinAreaPercent).First();
            if (rasterStore.DataIndex != null && rasterStore.DataIndex.Count > 0)
            {
                // For indexed rasters, the result is the title of the index entry whose code
                // equals the mode bin's value.
                return rasterStore.DataIndex.Where(k => k.Value == mode.BinValueActual).FirstOrDefault().Key;
            }

            // For other rasters, the result is the mode value rounded to two decimals followed by
            // the current length-unit abbreviation.
            return Math.Round(mode.BinValueActual, 2).ToString() + Units.CurrentLengthUnitAbbreviation();
        }
    }
}
