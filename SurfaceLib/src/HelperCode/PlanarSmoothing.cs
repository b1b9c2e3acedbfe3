/*
 * Smooths and analyses elevation grids held as double[,] in which one sentinel value marks empty
 * cells, using the first index as "row" and the second as "col". SmoothingKernel describes a
 * window as one inclusive range of row offsets per neighbouring column, for a rectangle, a rotated
 * ellipse or a fixed three-cell stencil. RowExtents finds each column's span of non-empty rows,
 * and FieldLoop uses those spans to slide a kernel down every column, adding and subtracting cells
 * in an Accumulator and handing it, with a small slope accumulator, to a per-cell callback.
 * SmoothField, MaxFieldSlope and KillSlopes are built on FieldLoop, while the two point queries
 * use a separate clipped square window.
 */
using MapLib;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    public class PlanarSmoothing
    {
        /// <summary>
        /// Entry j of startIndices/endIndices is an inclusive range of row offsets; FieldLoop
        /// applies entry j to column col + (startIndices.Length - 1 - centreOffsetY) - j, so entry
        /// 0 lies on the highest column.
        /// </summary>
        public class SmoothingKernel
        {
            public readonly int centreOffsetX;
            public readonly int centreOffsetY;
            public readonly int[] startIndices, endIndices;

            /// <summary>
            /// Three-cell stencil: two entries although 2 * centreOffsetY + 1 is 1, so FieldLoop
            /// maps entry 1 (offsets 0..1) to col and entry 0 (offset 0) to col + 1, covering (row,
            /// col), (row + 1, col) and (row, col + 1).
            /// </summary>
            public SmoothingKernel()
            {
                centreOffsetY = 0;
                startIndices = new int[] { 0, 0 };
                endIndices = new int[] { 0, 1 };
            }

            /// <summary>
            /// Axis-aligned rectangle; half-extents are rounded up, e.g. pixelSize 2 and width 10
            /// give ceil(2.5) = 3, so offsets -3..3 in each of 7 entries. A three-argument call
            /// binds here, because C# prefers the overload that needs no default argument.
            /// </summary>
            public SmoothingKernel(double pixelSize = 2, double width = 10, double height = 10)
            {
                centreOffsetX = (int)Math.Ceiling(Math.Abs(width) * 0.5 / Math.Abs(pixelSize));
                centreOffsetY = (int)Math.Ceiling(Math.Abs(height) * 0.5 / Math.Abs(pixelSize));
                startIndices = new int[2 * centreOffsetY + 1];
                endIndices = new int[2 * centreOffsetY + 1];
                for (int j = 0; j <= 2 * centreOffsetY; j++)
                {
                    startIndices[j] = -centreOffsetX; endIndices[j] = centreOffsetX;
                }
            }

            /// <summary>
            /// Rotated ellipse: a and c below are the squared semi-axes in cells, and D = a * c is
            /// the right-hand side of the rotated quadratic form.
            /// </summary>
            public SmoothingKernel(double pixelSize = 2, double rotationDegrees = 30, double mainDistance = 10, double crossDistance = 5)
            {
                MainDistance = mainDistance;
                PixelSize = pixelSize;

                double alpha = rotationDegrees / 180.0 * Math.PI; // convert to radians

                double sinAlpha = Math.Sin(alpha);
                double cosAlpha = Math.Cos(alpha);

                // coefficients of the quadratic inequality on an ellipse contour in Cartesian coordinates
                // a x^2 + 2b xy + c y^2 <= d
                double a = Math.Abs(mainDistance / pixelSize) * 0.5; a *= a;
                double c = Math.Abs(crossDistance / pixelSize) * 0.5; c *= c;
                double A = a * cosAlpha * cosAlpha + c * sinAlpha * sinAlpha;
                double B = cosAlpha * sinAlpha * (c - a);
                double C = a * sinAlpha * sinAlpha + c * cosAlpha * cosAlpha;
                double D = a * c;

                // F = D / (A*C - B*B) gives the extremes of the solved inequality C x^2 + 2B x dy
                // + A dy^2 <= D: |dy| up to sqrt(C*F) and |x| up to sqrt(A*F), both floored to
                // whole cells.
                double F = D / (A * C - B * B); 

                // Example: pixelSize 2, rotation 0, main 10, cross 5 give a = 6.25, c = 1.5625, B
                // = 0, F = 1, so centreOffsetX = 2 and centreOffsetY = 1.
                centreOffsetX = (int)Math.Floor(Math.Sqrt(A*F));
                centreOffsetY = (int)Math.Floor(Math.Sqrt(C*F));
                startIndices = new int[2 * centreOffsetY + 1];
                endIndices = new int[2 * centreOffsetY + 1];
                for (int j = 0; j <= 2 * centreOffsetY; j++)
                {
                    // For each kernel entry, the row-offset range lies between the two roots of
                    // the quadratic in x at this dy; flooring centreOffsetY keeps the discriminant
                    // non-negative.
                    int dy = j - centreOffsetY; 
                    double twoB_dyHalf = 2 * B * dy;
                    double Ady2_D = A * dy * dy - D;
                    double discriminantSqrt = Math.Sqrt(twoB_dyHalf * twoB_dyHalf - 4 * C * Ady2_D);

                    // Continuing the example: dy = 0 gives roots ±2.5, so -2..2; dy = ±1 gives
                    // ±1.5, so -1..1.
                    startIndices[j] = (int)Math.Ceiling((-twoB_dyHalf - discriminantSqrt) / 2 / C);
                    endIndices[j] = (int)Math.Floor((-twoB_dyHalf + discriminantSqrt) / 2 / C);
                }

            }

            /// <summary>
            /// Sums the inclusive widths of all entries: 3 + 5 + 3 = 11 for the ellipse example, 1
            /// + 2 = 3 for the default stencil.
            /// </summary>
            public int CellCount()
            {
                int res = 0;
                for (int j = 0; j < this.startIndices.Length; j++)
                {
                    res += this.endIndices[j] - this.startIndices[j] + 1;
                }

                return res;
            }

            /// <summary>
            /// Both are set only by the elliptical constructor and stay 0 for the others.
            /// </summary>
            public double MainDistance { get; private set; }
            public double PixelSize { get; private set; }
        }

        /// <summary>
        /// For each col, startColumns holds the first row with a non-empty value and endColumns one
        /// past the last, so rows start..end-1 contain every non-empty cell; an all-empty column
        /// yields start = GetLength(0) and end = 0, which FieldLoop detects as start &gt; end.
        /// Empty cells are matched by exact equality.
        /// </summary>
        public static void RowExtents(double[,] grid, out int[] startColumns, out int[] endColumns, double nullValue)
        {
            int nx = grid.GetLength(1);
            startColumns = new int[nx];
            endColumns = new int[nx];
            int ny = grid.GetLength(0);

            for (int j = 0; j < nx; j++)
            {
                startColumns[j] = ny;

                for (int i = 0; i < ny; i++)
                {
                    if (grid[i, j] != nullValue)
                    { 
                        startColumns[j] = i;
                        break;
                    }
                }

                endColumns[j] = 0;

                if (startColumns[j] >= 0)
                {
                    for (int i = ny - 1; i >= 0; i--)
                    {
                        if (grid[i, j] != nullValue)
                        {
                            // Exclusive end, so loops over the span use "<".
                            endColumns[j] = i + 1;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// kernelWidth / 2 is integer division: 5 and 4 both give reach 2, i.e. a window of up to 5
        /// by 5 cells clipped at the grid edge.
        /// </summary>
        public static double CalculateSmoothedElevation(double[,] grid, Rect envelope, double nullValue, Point point, int kernelWidth = 5)
        {
            var gridPoint = MapLib.GridHelpers.GetGridLocation(envelope, grid, point);

            var accumulator = accumulateOnSquareKernel(grid, nullValue, kernelWidth / 2, gridPoint);
            return accumulator.SmoothedHeight(gridPoint.X, gridPoint.Y);
        }

        /// <summary>
        /// The slope is 100 times the accumulator's fraction with no pixel-size factor, unlike
        /// KillSlopes.
        /// </summary>
        public static (double aspect, double slopePercentage, double smoothedElevation) CalculateAspectSlopeAndElevation(double[,] grid, Rect envelope, double nullValue, Point pointUTM, int kernelWidth = 5)
        {
            var gridPoint = MapLib.GridHelpers.GetGridLocation(envelope, grid, pointUTM);

            var accumulator = accumulateOnSquareKernel(grid, nullValue, kernelWidth / 2, gridPoint);
            return (accumulator.Aspect(),
                    100 * accumulator.MaxSlopeFraction(),
                    accumulator.SmoothedHeight(gridPoint.X, gridPoint.Y));
        }

        /// <summary>
        /// Clips the square to the grid bounds and adds only non-empty cells; a point far outside
        /// the grid makes x0 &gt; x1 or y0 &gt; y1, leaving the accumulator empty.
        /// </summary>
        private static Accumulator accumulateOnSquareKernel(double[,] grid, double nullValue, int kernelReach, CommonLib.HelperCode.Point<int> gridPoint)
        {
            var result = new Accumulator(nullValue);
            var nx = grid.GetLength(0);
            var ny = grid.GetLength(1);
            var x0 = Math.Max(0, gridPoint.X - kernelReach);
            var x1 = Math.Min(nx - 1, gridPoint.X + kernelReach);
            var y0 = Math.Max(0, gridPoint.Y - kernelReach);
            var y1 = Math.Min(ny - 1, gridPoint.Y + kernelReach);

            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0; y <= y1; y++)
                {
                    var value = grid[x, y];
                    if (value != nullValue)
                    {
                        result.AddPoint(x, y, value);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// min is tested first, so when min &gt; max any value up to min returns min; e.g. Clamp(5,
        /// 0, 3) = 3 and Clamp(-1, 0, 3) = 0.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return (value <= min) ? min : (value >= max) ? max : value;
        }

        /// <summary>
        /// Calls perCellAction exactly once per cell, passing null accumulators for empty cells and
        /// for cells outside the column's span; within a column those outside-span cells come
        /// first, then the span in row order. The main accumulator is updated incrementally, so it
        /// is the same object across a column and must not be kept by the callback.
        /// </summary>
        public static void FieldLoop(double[,] grid, double nullValue, SmoothingKernel kernel, Action<int, int, Accumulator, Accumulator> perCellAction)
        {
            var nx = grid.GetLength(0);
            var ny = grid.GetLength(1);
            int[] firstValidElements, lastValidElements;
            RowExtents(grid, out firstValidElements, out lastValidElements, nullValue);

            for (int col = 0; col < ny; col++)
            {
                // All-empty column, since RowExtents then returns start > end.
                if (firstValidElements[col] > lastValidElements[col])
                {
                    for (int row = 0; row < nx; row++)
                    {
                        perCellAction(row, col, null, null);
                    }
                }
                else
                {
                    for (int row = 0; row < firstValidElements[col]; row++)
                    {
                        perCellAction(row, col, null, null);
                    }                    
                    for (int row = lastValidElements[col]; row < nx; row++)
                    {
                        perCellAction(row, col, null, null);
                    }
                    // Primes the window as if centred one row above the span, so the first slide
                    // step below lands exactly on the first non-empty row.
                    int firstValidElement = firstValidElements[col] - 1;
                    Accumulator accumulator = new Accumulator(nullValue);
                    var startRow = col - kernel.centreOffsetY;
                    // Equals col + centreOffsetY for the shape kernels and col + 1 for the default
                    // stencil, because it is computed from the entry count.
                    var startCol = col + kernel.startIndices.Length - 1 - kernel.centreOffsetY;
                    var endRow = col - kernel.centreOffsetY + kernel.startIndices.Length;
                    startRow = Math.Max(0, startRow);
                    endRow = Math.Min(endRow, ny);                   

                    for (int foothold = startRow; foothold < endRow; foothold++)
                    {
                        // footOffset runs from 0 at the highest column down to startIndices.Length
                        // - 1 at the lowest.
                        int footOffset = startCol - foothold;
                        int s = firstValidElement + kernel.startIndices[footOffset];
                        int e = firstValidElement + kernel.endIndices[footOffset] + 1;
                        // Cells outside a column's span are all empty, so clamping to that span
                        // only skips cells that would not be added anyway.
                        int first = Clamp(s, firstValidElements[foothold], lastValidElements[foothold]);
                        e = Clamp(e, firstValidElements[foothold], lastValidElements[foothold]);
                        for (int basecamp = first; basecamp < e; basecamp++)
                        {
                            var value = grid[basecamp, foothold];
                            if (value != nullValue)
                            {
                                accumulator.AddPoint(basecamp, foothold, value);
                            }
                        }
                    }
                    // Each step down one row drops the cells that left the window (row + start -
                    // 1) and adds those that entered it (row + end), per covered column, keeping
                    // the cost proportional to the kernel height rather than its area.
                    for (int row = firstValidElements[col]; row < lastValidElements[col]; row++)
                    {
                        for (int foothold = startRow; foothold < endRow; foothold++)
                        {
                            int footOffset = startCol - foothold;
                            int leaveBehindIndex = row + kernel.startIndices[footOffset] - 1;
                            int proactiveIndex = row + kernel.endIndices[footOffset];
                            if (leaveBehindIndex >= 0 && leaveBehindIndex < nx && grid[leaveBehindIndex, foothold] != nullValue)
                            {
                                accumulator.SubtractPoint(leaveBehindIndex, foothold, grid[leaveBehindIndex, foothold]);
                            }
                            if (proactiveIndex < nx && proactiveIndex >= 0 && grid[proactiveIndex, foothold] != nullValue)
                            {
                                accumulator.AddPoint(proactiveIndex, foothold, grid[proactiveIndex, foothold]);
                            }
                        }
                        // An empty cell inside the span still advances the window but gets null
                        // accumulators.
                        if (grid[row, col] == nullValue)
                        {
                            perCellAction(row, col, null, null);
                        }
                        else
                        {
                            // Up to three points: the cell, its row + 1 neighbour and its col + 1
                            // neighbour, each only if inside the grid and non-empty.
                            Accumulator slopeAccumulator = new Accumulator(nullValue);                        
                            slopeAccumulator.AddPoint(row, col, grid[row, col]);
                            if (row + 1 < nx && grid[row + 1, col] != nullValue) { slopeAccumulator.AddPoint(row + 1, col, grid[row + 1, col]); }
                            if (col + 1 < ny && grid[row, col + 1] != nullValue) { slopeAccumulator.AddPoint(row, col + 1, grid[row, col + 1]); }

                            perCellAction(row, col, accumulator, slopeAccumulator);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cells given null accumulators keep their input value; a cancellation throws
        /// OperationCanceledException out of FieldLoop and the partly filled result is never
        /// returned.
        /// </summary>
        public static double[,] SmoothField(double[,] grid, double nullValue, SmoothingKernel kernel, CancellationToken cancellationToken = default(CancellationToken))
        {
            var nx = grid.GetLength(0);
            var ny = grid.GetLength(1);
            var resultGrid = new double[nx, ny];

            FieldLoop(grid, nullValue, kernel, (x, y, accumulator, _) =>
            { 
                cancellationToken.ThrowIfCancellationRequested();
                if (accumulator == null)
                {
                    resultGrid[x,y] = grid[x,y];
                }
                else
                {
                    resultGrid[x,y] = accumulator.SmoothedHeight(x,y);
                }
            });           
            
            return resultGrid;            
        }

        /// <summary>
        /// Same sliding-window scheme inline, with one accumulator reset per column; cells outside
        /// a column's span are written as nullValue rather than copied.
        /// </summary>
        [Obsolete]
        public static double[,] SmoothFieldOld(double[,] grid, double nullValue, SmoothingKernel kernel)
        {
            var nx = grid.GetLength(0);
            var ny = grid.GetLength(1);
            int[] firstValidElements, lastValidElements;
            RowExtents(grid, out firstValidElements, out lastValidElements, nullValue);

            double[,] resultGrid = new double[nx, ny];

            Accumulator accumulator = new Accumulator(nullValue);

            for (int col = 0; col < ny; col++)
            {
                if (firstValidElements[col] == -1)
                {
                    // the entire row consists of nullValues
                    for (int row = 0; row < nx; row++)
                    {
                        resultGrid[row, col] = nullValue;
                    }
                }
                else
                {
                    int firstValidElement = firstValidElements[col] - 1;
                    accumulator.Reset();
                    var startRow = col - kernel.centreOffsetY;
                    var endRow = col - kernel.centreOffsetY + kernel.startIndices.Length;
                    startRow = Math.Max(0, startRow);
                    endRow = Math.Min(endRow, ny);

                    for (int foothold = startRow; foothold < endRow; foothold++)
                    {
                        var footOffset = kernel.centreOffsetY + col - foothold;
                        int s = firstValidElement + kernel.startIndices[footOffset];
                        int e = firstValidElement + kernel.endIndices[footOffset] + 1;
                        int first = Clamp(s, 0, lastValidElements[foothold]);
                        e = Clamp(e, -1, lastValidElements[foothold]);
                        for (int basecamp = first; basecamp < e; basecamp++)
                        {
                            var value = grid[basecamp, foothold];
                            if (value != nullValue)
                            { accumulator.AddPoint(basecamp, foothold, value); }
                        }
                    }
                    for (int row = 0; row < firstValidElements[col]; row++)
                    {
                        resultGrid[row, col] = nullValue;
                    }
                    for (int row = lastValidElements[col]; row < nx; row++)
                    {
                        resultGrid[row, col] = nullValue;
                    }
                    
                    
                    for (int row = firstValidElements[col]; row < lastValidElements[col]; row++)
                    {
                        for (int foothold = startRow; foothold < endRow; foothold++)
                        {
                            var footOffset = kernel.centreOffsetY + col - foothold;
                            int leaveBehindIndex = row + kernel.startIndices[footOffset] - 1;
                            int proactiveIndex = row + kernel.endIndices[footOffset];
                            if (leaveBehindIndex >= 0 && leaveBehindIndex < nx 
                                && grid[leaveBehindIndex, foothold] != nullValue)
                            {
                                accumulator.SubtractPoint(leaveBehindIndex, foothold, grid[leaveBehindIndex, foothold]);
                            }
                            if (proactiveIndex < nx && proactiveIndex >= 0
                                && grid[proactiveIndex, foothold] != nullValue)
                            {
                                accumulator.AddPoint(proactiveIndex, foothold, grid[proactiveIndex, foothold]);
                            }
                        }
                        if (grid[row, col] == nullValue)
                        {
                            resultGrid[row, col] = grid[row, col];
                        }
                        else
                        {
                            resultGrid[row, col] = accumulator.SmoothedHeight(row, col);
                        }
                    }
                }
            }

            return resultGrid;
        }

        /// <summary>
        /// Builds an elliptical kernel from the distances and delegates to the kernel overload.
        /// </summary>
        public static double[,] SmoothField(double[,] grid, double nullValue, double pixelSize = 2, double rotationDegrees = 30, double mainDistance = 10, double crossDistance = 5, CancellationToken cancellationToken = default(CancellationToken))
        {
            var kernel = new SmoothingKernel(pixelSize, rotationDegrees, mainDistance, crossDistance);
            return SmoothField(grid, nullValue, kernel, cancellationToken);
        }

        /// <summary>
        /// Reports the largest slope fraction from the main accumulator over all cells; starts at
        /// 0, so an all-empty grid returns 0.
        /// </summary>
        public static double MaxFieldSlope(double[,] grid, double nullValue, SmoothingKernel slopeKernel)
        {
            double maxSlope = 0;

            FieldLoop(grid, nullValue, slopeKernel, (x, y, accumulator, _) =>
            {
                if (accumulator != null)
                {
                    var slope = accumulator.MaxSlopeFraction();

                    if (slope > maxSlope)
                    {
                        maxSlope = slope;
                    }
                }
            });
            return maxSlope;
        }

        /// <summary>
        /// Repeats blended smoothing passes until the steepest slope among cells with raw proximity
        /// above 0.75 is no more than 90% of maxSlopePercentage, or the iteration limit, a stall or
        /// a cancellation stops it. proximity may be null, in which case no cell is ever changed.
        /// </summary>
        public static (BlendResult remark, double resultingSlope, double[,] grid) KillSlopes(
            double[,] grid,
            double nullValue,
            double pixelSize,
            SmoothingKernel kernel,
            double maxSlopePercentage,
            int maxIters,
            float[,] proximity,
            ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (grid == null) throw new ArgumentNullException("grid");

            BlendResult result = BlendResult.MoreToGo;
            // Converts a slope fraction to percent; pixelSize 2 gives 50, so 0.1 becomes 5%.
            double unitSlopeToPercentage = 100 / pixelSize;
            // Two copies act as double buffers: each pass reads one and writes the other, then
            // they swap.
            var updatedGrid = (double[,])grid.Clone();
            
            var unitSlopeGrid = (double[,])grid.Clone();
            int tentativeCount = 0;

            // The three-cell stencil, so the first measurement uses the same cells as the per-pass
            // slopeAccum.
            SmoothingKernel kernel1by1 = new SmoothingKernel();
            double biggestSlope = MaxFieldSlope(grid, nullValue, kernel1by1) * unitSlopeToPercentage;

            // previousSlope starts at infinity so the first pass cannot count as stalled;
            // slopeZero anchors the progress scale.
            double previousSlope = double.PositiveInfinity, slopeZero = biggestSlope;

            // Already within 90% of the limit: returns an unchanged copy without running any pass.
            if (biggestSlope <= 0.9 * maxSlopePercentage)
            {
                updatedGrid = unitSlopeGrid;
                result = BlendResult.MaxSlopeNotPresent;
            }
            else
            {
                while (biggestSlope > 0.9 * maxSlopePercentage && !cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Checked before each pass, so maxIters 3 allows three passes and maxIters 0
                    // allows none.
                    if (tentativeCount >= maxIters)
                    {
                        result = BlendResult.MaxedIterations;
                        break;
                    }
                    // Rebuilt during the pass from the buffer being read, so it measures that
                    // pass's input, not its output.
                    biggestSlope = 0;
                    try
                    {
                        FieldLoop(unitSlopeGrid, nullValue, kernel, (x, y, accumulator, slopeAccum) =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (accumulator != null)
                            {
                                float proximityValue;
                                // Only cells with a finite proximity above 1e-7 are blended; the
                                // others keep their previous buffer contents.
                                if (proximity?[x, y] is float pfloatNullable
                                    && !float.IsInfinity(proximityValue = pfloatNullable)
                                    && proximityValue > 0.000000100) //tiny but not zero
                                {
                                    var slope = slopeAccum.MaxSlopeFraction() * unitSlopeToPercentage;
                                    // Uses the raw proximity, before the reshaping below.
                                    if (proximityValue > 0.750 && slope > biggestSlope)
                                    {
                                        biggestSlope = slope;
                                    }
                                    // Reshapes p to 1 - (1 - p)^4: p = 0.5 gives 0.9375 and p = 1
                                    // gives 1, so high proximity takes almost the full kernel
                                    // average.
                                    proximityValue = 1 - proximityValue;
                                    proximityValue *= proximityValue;
                                    proximityValue *= proximityValue;
                                    proximityValue = 1 - proximityValue;
                                    double heightWithProximity = accumulator.AveragedHeight();
                                    // Blends with the untouched input grid rather than the
                                    // previous pass, so repeated passes only change the averaged
                                    // part.
                                    updatedGrid[x, y] = proximityValue * heightWithProximity + (1 - proximityValue) * grid[x, y];
                                }
                            }
                        });
                        // Swaps only after a finished pass, so the next pass reads what was just
                        // written.
                        var tmpGrid = updatedGrid; updatedGrid = unitSlopeGrid; unitSlopeGrid = tmpGrid;
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // A drop of less than 0.002 percentage points, or any rise, ends the loop as
                    // Stalled.
                    if (previousSlope - biggestSlope < 0.002)
                    {
                        result = BlendResult.Stalled;
                        break;
                    }
                    tentativeCount++;

                    if (progressUpdater is ProgressChangedEventHandler)
                    {
                        // Progress is the fourth power of the fraction of the way from slopeZero
                        // to the target: slopeZero 40, target 18 and current 29 give 0.5, then
                        // 0.0625, reported as 6.
                        var percentage = (biggestSlope - slopeZero) / (0.9 * maxSlopePercentage - slopeZero);
                        percentage = percentage * percentage;
                        percentage = percentage * percentage;
                        var resultingPercentage = Math.Max(0, Math.Min(100, (int)(100 * percentage)));
                        progressUpdater(null, new ProgressChangedEventArgs(resultingPercentage, string.Format("Blending... (down to {0:N2}%)", biggestSlope / 0.9)));
                    }
                    previousSlope = biggestSlope;
                }
            }

            // Reached when a completed pass brought the slope within target and no other outcome
            // was set.
            if (result == BlendResult.MoreToGo && biggestSlope <= 0.9 * maxSlopePercentage)
            {
                result = BlendResult.Completed;
            }

            // The reported slope is rescaled by 1 / 0.9, so hitting the 18% target for a 20% limit
            // reports 20%.
            return (result, biggestSlope / 0.9, updatedGrid);
        }
    }
}
