/*
 * Keeps running totals (count, null count, sum, sum of squares, minimum, maximum) from a grid or a
 * sequence, and derives mean, deviation and range from them on read. UpdateSingleValue patches
 * those totals for one changed cell without rescanning, so it needs the same null marker the grid
 * was built with.
 */
namespace CommonLib.HelperCode {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    [Serializable]
    public class DataStatistics : ICloneable {
        public DataStatistics() {
        }

        /// <summary>
        /// Cells equal to nullValue only raise NullCount, and every other cell feeds the totals. A
        /// null grid yields zero rows and columns, so nothing is counted.
        /// </summary>
        public DataStatistics(double[,] data, double nullValue) {
            int rows = data?.GetLength(0) ?? 0;
            int columns = data?.GetLength(1) ?? 0;

            for (int col = 0; col < rows; col++) {
                for (int row = 0; row < columns; row++) {
                    double value = data[col, row];
                    // CompareTo is used rather than == so that a NaN null marker matches NaN
                    // cells, since double.CompareTo treats NaN as equal to NaN.
                    if (value.CompareTo(nullValue) == 0) {
                        NullCount++;
                        continue;
                    }

                    // Maximum and Minimum start at negative and positive infinity, so the first
                    // counted value sets both.
                    if (value > Maximum) {
                        Maximum = value;
                    }

                    if (value < Minimum) {
                        Minimum = value;
                    }

                    Count++;
                    Sum += value;
                    SumOfSquares += value * value;
                }
            }
        }

        public DataStatistics(float[,] grid, float nullValue) : this(StatsHelpers.ToDoubleGrid(grid), Convert.ToDouble(nullValue)) {
        }

        /// <summary>
        /// A null sequence counts as empty, and no value is treated as null here, so NullCount
        /// stays zero.
        /// </summary>
        public DataStatistics(IEnumerable<double> list) {
            foreach (double value in list ?? new List<double>()) {
                // The first value seeds both extremes. After that one test per value is enough,
                // because a value above Maximum cannot also be below Minimum.
                if (Count == 0) {
                    Maximum = value;
                    Minimum = value;
                } else if (value > Maximum) {
                    Maximum = value;
                } else if (value < Minimum) {
                    Minimum = value;
                }

                Count++;
                Sum += value;
                SumOfSquares += value * value;
            }
        }

        public int Count { get; set; }

        public int NullCount { get; set; }

        public double Sum { get; set; }

        public double SumOfSquares { get; set; }

        public double Minimum { get; set; } = double.PositiveInfinity;

        public double Maximum { get; set; } = double.NegativeInfinity;

        /// <summary>
        /// Applies one cell change to the totals. Minimum and Maximum can only widen here, so
        /// replacing or nulling the value that held an extreme leaves that extreme in place.
        /// Example: Sum 10, old 3 and new 5 give Sum 12, and 25 - 9 = 16 is added to SumOfSquares.
        /// </summary>
        public void UpdateSingleValue(int colX, int colY, double nullValue, double oldValue, double newValue) {
            if (newValue.CompareTo(nullValue) == 0 && oldValue.CompareTo(nullValue) == 0) {
                return;
            }

            // A value turning into null moves one entry from Count to NullCount.
            if (newValue.CompareTo(nullValue) == 0 && oldValue.CompareTo(nullValue) != 0) {
                NullCount += 1;
                Count -= 1;
                Sum -= oldValue;
                SumOfSquares -= oldValue * oldValue;
                return;
            }

            if (newValue.CompareTo(nullValue) != 0) {
                if (newValue > Maximum) {
                    Maximum = newValue;
                } else if (newValue < Minimum) {
                    Minimum = newValue;
                }

                if (oldValue.CompareTo(nullValue) == 0) {
                    NullCount -= 1;
                    Count += 1;
                    Sum += newValue;
                    SumOfSquares += newValue * newValue;
                    return;
                }

                Sum += newValue - oldValue;
                SumOfSquares += (newValue * newValue) - (oldValue * oldValue);
            }
        }

        public double StandardDeviation {
            get {
                if (Count == 0) {
                    return 0;
                }

                // Population deviation from the running sums, sqrt(n*S2 - S*S)/n. For 1, 2, 3:
                // n=3, S=6 and S2=14, so sqrt(42 - 36)/3 ≈ 0.816. Abs keeps rounding error from
                // putting a negative under the root.
                double stDev = Math.Sqrt(Math.Abs((Count * SumOfSquares) - Math.Pow(Sum, 2))) / Count;
                return stDev;
            }

            // The setter discards its value, so the deviation always comes from the totals,
            // including in a clone.
            set {
            }
        }

        /// <summary>
        /// A zero mean makes this divide by zero, which yields infinity or NaN.
        /// </summary>
        public double CoefficientOfVariance => StandardDeviation / Math.Abs(Mean);

        public double PercentVariance => CoefficientOfVariance * 100;

        public double Mean => Sum / Count;

        public double Range => Maximum - Minimum;

        public override string ToString() {
            return ToString(-1);
        }

        public string ToString(int decimalPlaces) {
            StringBuilder sb = new StringBuilder();
            if (decimalPlaces < 0) {
                sb.AppendLine("Minimum: \t" + Minimum);
                sb.AppendLine("Maximum: \t" + Maximum);
                sb.AppendLine("Mean: \t" + Mean);
                sb.AppendLine("Count: \t" + Count);
                sb.AppendLine("NullCount: \t" + NullCount);
                sb.AppendLine("StdDev: \t" + StandardDeviation);
            } else {
                sb.AppendLine("Minimum: \t" + Math.Round(Minimum, decimalPlaces, MidpointRounding.AwayFromZero));
                sb.AppendLine("Maximum: \t" + Math.Round(Maximum, decimalPlaces, MidpointRounding.AwayFromZero));
                sb.AppendLine("Mean: \t" + Math.Round(Mean, decimalPlaces, MidpointRounding.AwayFromZero));
                sb.AppendLine("Count: \t" + Count);
                sb.AppendLine("NullCount: \t" + NullCount);
                sb.AppendLine("StdDev: \t" + Math.Round(StandardDeviation, decimalPlaces, MidpointRounding.AwayFromZero));
            }

            return sb.ToString();
        }

        public static DataStatistics CalculateStatistics<T>(List<T> list) {
            IEnumerable<double> doubles = list as IEnumerable<double> ?? list.Select(l => Convert.ToDouble(l));
            return new DataStatistics(doubles);
        }

        public object Clone() {
            return new DataStatistics {
                Count = Count,
                NullCount = NullCount,
                Sum = Sum,
                SumOfSquares = SumOfSquares,
                Minimum = Minimum,
                Maximum = Maximum,
                StandardDeviation = StandardDeviation
            };
        }

        /// <summary>
        /// Widens the limits of zStats itself, not a copy, so that they straddle zero. Example:
        /// ZeroCutFillRange 2, Minimum 0.2 and Maximum 0.6 give a margin of max(0.5, 0.06) = 0.5.
        /// Minimum then becomes -0.5 and Maximum stays 0.6.
        /// </summary>
        public static DataStatistics ZStatsForCutFill(DataStatistics zStats, double ZeroCutFillRange) {
            if (ZeroCutFillRange > 0) {
                double dFraction = Math.Max(0.25 * ZeroCutFillRange, 0.15 * (zStats.Maximum - zStats.Minimum));

                zStats.Minimum = zStats.Minimum > -dFraction ? -dFraction : zStats.Minimum; //always start at zero cut/fill elevations. 
                zStats.Maximum = zStats.Maximum < dFraction ? dFraction : zStats.Maximum;
            } else {
                zStats.Minimum = zStats.Minimum > -0.01 ? -0.01 : zStats.Minimum; //always start at zero cut/fill elevations. 
                zStats.Maximum = zStats.Maximum < 0.01 ? 0.01 : zStats.Maximum;
            }

            return zStats;
        }
    }
}
