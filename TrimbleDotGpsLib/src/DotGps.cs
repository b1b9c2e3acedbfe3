using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using TrimbleDotGpsLib.HelperCode;
using TrimbleDotGpsLib.Trimble;

namespace TrimbleDotGpsLib
{
    /// <summary>
    /// Implements all methodologies of the Trimble .gps format
    /// </summary>
    public class DotGps
    {
        public List<List<Point>> SectionLines { get; set; }
        public int UtmZone { get; set; }
        public string UtmNs { get; set; }
        public XYZPoint MasterBenchLocationLL { get; set; }

        /// <summary>
        /// Generates the .gps Dat file for the Trimble Dot GPS Plugin.
        /// </summary>
        /// <param name="filename">The name of the output .gps file</param>
        /// <param name="designGrid">The design grid</param>
        /// <param name="cutFillGrid">The original cut/fill grid</param>
        /// <param name="masterBenchLocationLL">The benchmark for the .gps</param>
        /// <param name="canExceedMaximumStorageSize">If false, will return FailedDueToSizeConstraints to avoid truncating data. If true, will exceed CF card maximum size, and the truncating must be done externally.</param>
        /// <param name="sectionLines">If there are cmm sections, provide the list here</param>
        /// <param name="benchmarks">If there are benchmarks, provide the list here</param>
        /// <param name="rowDirectionDegrees">The rotation degrees of the grid</param>
        /// <param name="cardName">An optional name for the tag file on the PCMCIA card</param>
        /// <returns>SaveDotGpsFileResults of either Success, or FailedDueToSizeConstraints</returns>
        public SaveDotGpsFileResults SaveDotGpsFile(
            string filename, 
            SerializableGridLayer designGrid, 
            SerializableGridLayer cutFillGrid, 
            XYZPoint masterBenchLocationLL, 
            bool canExceedMaximumStorageSize,
            List<List<Point>> sectionLines = null,
            IList<XYZPoint> benchmarks = null, 
            double rowDirectionDegrees = 0,
            string cardName = null)
        {
            // An existing file is removed before anything is computed, so a later failure or size
            // refusal leaves no output file at all.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            UtmZone = designGrid.UtmZone;
            UtmNs = designGrid.UtmNS;
            MasterBenchLocationLL = masterBenchLocationLL;
            SectionLines = sectionLines;

            //Create the card structure and write the .tag file
            TrimbleStorage tStorage = new TrimbleStorage();
            // The card name is capped at 32 characters before it goes into the card header.
            if (cardName != null && cardName.Length > 32)
            {
                cardName = cardName.Substring(0, 32);
            }
            // Date is whole days since 1970-01-01 in local time; time of day is a fraction of a
            // day scaled to 0..65535, so noon becomes 32767.
            var currentTimeFromEpoch = DateTime.Now.Date - new DateTime(1970, 1, 1);
            var currentTimeofDay = DateTime.Now.TimeOfDay.TotalDays;
            Card newCard = new Card
            {
                name = cardName ?? "FIELDGRADE.EXAMPLE Card #1",
                date = (uint)currentTimeFromEpoch.TotalDays,
                time = (ushort)(currentTimeofDay * UInt16.MaxValue)
            };

            tStorage.setCard(newCard);

            //Choose a smaller grid - field envelope (protects from too large a size)
            var dotGpsGridSpecs = FindEnclosingEnvelope(designGrid, cutFillGrid, designGrid.PixelSize, masterBenchLocationLL, rowDirectionDegrees);
            //Create the DOT GPS Grid Block
            Tuple<Grid, XYZPoint, Int16[]> designGridTuple = GetDotGpsGridFromUtmGrid(designGrid, dotGpsGridSpecs);
            // The bench returned here can differ from the one passed in: with a master bench at
            // 0,0 the grid's south-west corner becomes the benchmark.
            Grid designGridData = designGridTuple.Item1;
            XYZPoint actualMasterBench = designGridTuple.Item2;
            Int16[] gridData = designGridTuple.Item3;

            // Create the DOT GPS Field Block
            Field fieldData = new Field
            {
                name = "Field #1",
                benchmark = new Real_3D_Point(),
                flags = 6,    //Lat/long benchmark with north angle, metric units
                bench_lat = (Int32)Math.Round(actualMasterBench.Y * 3600000.0, 0, MidpointRounding.AwayFromZero),
                bench_long = (Int32)Math.Round(actualMasterBench.X * 3600000.0, 0, MidpointRounding.AwayFromZero),
                bench_alt = (Int32)Math.Round(actualMasterBench.Z * 100.0, 0, MidpointRounding.AwayFromZero),
                north = (UInt32)Math.Round((((rowDirectionDegrees % 360) + 360) % 360) * 10000000.0, 0, MidpointRounding.AwayFromZero),
                BenchAltMeters = actualMasterBench.Z
            };

            // Lat/long are stored in milliarcseconds (degrees × 3,600,000), so 45.5° becomes
            // 163,800,000; north is degrees × 10,000,000, taken modulo 360 first so it fits the
            // unsigned field.
            tStorage.setField(fieldData);

            //Set benchmarks

            string utmZoneNs = UtmZone + UtmNs;
            // Benchmarks are positioned relative to the adjusted master bench from the grid
            // tuple.
            if (benchmarks != null && benchmarks.Count > 0)
            {
                List<Bench> benches = benchmarks.Select(xyz => new Bench(xyz, actualMasterBench, rowDirectionDegrees, utmZoneNs)).ToList();
                tStorage.setBenchmarks(benches);
            }

            //Set sections
            tStorage.setSections(
                getSectionsFromSectionLines(
                    (from s in (SectionLines ?? new List<List<Point>>())
                     select (from p in s select latlon(p, utmZoneNs)).ToList()).ToList(),
                    actualMasterBench));

            

            //Return if exceeds card size and flag is false.
            if (tStorage.Index + (designGridData.getSize() * 2) > tStorage.Pcmcia.Length && !canExceedMaximumStorageSize)
            {
                // No file is written on this path; any earlier file was already deleted.
                return SaveDotGpsFileResults.FailedDueToSizeConstraints;
            }

            //Set design grid
            tStorage.setDesignGrid(designGridData, gridData, canExceedMaximumStorageSize);

            //Create and set the original (cut/fill grid)
            Tuple<Grid, XYZPoint, Int16[]> originalGridTuple = GetDotGpsGridFromUtmGrid(cutFillGrid, dotGpsGridSpecs, true);

            // Both grids come from the same specs, so a count mismatch means the conversion
            // disagreed; the export stops rather than write grids that do not line up cell for
            // cell.
            if (designGridData.num_points != originalGridTuple.Item1.num_points)
            {
                throw new InvalidDataException("Dot GPS grids are different sizes, cannot export reliably.");
            }
            tStorage.setOriginalGrid(originalGridTuple.Item1, originalGridTuple.Item3, canExceedMaximumStorageSize);

            // Grids are written design first, then original, after the benchmarks and sections.
            tStorage.writeGps(filename);

            return SaveDotGpsFileResults.Success;
        }

        /// <summary>
        /// Limits the envelope of Dot Gps file to match Field Envelope (cut/fill grid / intended survey) defined by masterBenchLocation and orientation
        /// </summary>
        /// <param name="designGrid"></param>
        /// <param name="cutFillGrid"></param>
        /// <param name="cellSizeInMeters"></param>
        /// <param name="masterBenchLocationLL"></param>
        /// <param name="rowDirectionDegrees"></param>
        /// <returns></returns>
        public static DotGpsGridSpecs FindEnclosingEnvelope(SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid,  double cellSizeInMeters, XYZPoint masterBenchLocationLL, double rowDirectionDegrees)
        {
            // Converts both layers to rasters and works out, in metres around the master bench and
            // rotated by the row direction, the smallest box holding every cell valid in both
            // grids.
            var desRaster = designGrid.ToRasterStore();
            var cfRaster = cutFillGrid.ToRasterStore();

            //Both rasters must meet each other's constraints - remove any null values for best intended minimum envelope
            desRaster = desRaster.MaskRaster(cfRaster);          
            cfRaster = cfRaster.MaskRaster(desRaster);

            var intersect = GeoRectangle.Intersect(desRaster.Envelope, cfRaster.Envelope);
            var utmInfo = desRaster.UTMZone.ToString() + desRaster.UTMNS;

            double nullValue = desRaster.NullValue;
            double cellWidth = desRaster.CellWidth;
            var _desGridData = desRaster.Grid;

            double cfGridNullValue = cfRaster.NullValue;
            var _cfGridData = cfRaster.Grid;

            int ncols = _desGridData.GetLength(0);
            int nrows = _desGridData.GetLength(1);

            // Cell centres: the first cell sits half a cell in from the top-left corner of the
            // intersection, and rows run southward.
            double masterXUtm = intersect.X + 0.5 * cellWidth;
            double masterYUtm = intersect.Y + intersect.Height - 0.5 * cellWidth;
            var MasterBench = new Point(masterBenchLocationLL.X, masterBenchLocationLL.Y);

            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;

            for (int j = 0; j < nrows; j++)
            {
                for (int i = 0; i < ncols; i++)
                {
                    // The loop indexes both grids with the design grid's dimensions, so the masked
                    // rasters are expected to share one shape.
                    if (_desGridData[i, j] != nullValue && _cfGridData[i, j] != cfGridNullValue)
                    {
                        double ux = masterXUtm + i * cellWidth;
                        double uy = masterYUtm - j * cellWidth;

                        Point templl = CoordsConvert.ConvertUtmToLl(new Point(ux, uy), utmInfo);
                        Point pllx = new Point(templl.X, MasterBench.Y);

                        // Offsets are split into an east-west leg along the bench latitude and a
                        // north-south leg; Vincenty distances are unsigned, so the sign comes from
                        // comparing coordinates.
                        double xm = SphericalCoordCalcs.VincentyDistance(MasterBench, pllx);
                        double ym = SphericalCoordCalcs.VincentyDistance(pllx, templl);
                        if (templl.X < MasterBench.X)
                        {
                            xm = -xm;
                        }
                        if (templl.Y < MasterBench.Y)
                        {
                            ym = -ym;
                        }

                        // Rotating by the negative row direction puts the offset in grid axes, so
                        // the min/max box is aligned with the rows.
                        Point rotatedOffset = UnitConversions.RotatePointAroundOrigin(-rowDirectionDegrees, new Point(xm, ym));

                        if (rotatedOffset.X < minX)
                        {
                            minX = rotatedOffset.X;
                        }
                        if (rotatedOffset.X > maxX)
                        {
                            maxX = rotatedOffset.X;
                        }
                        if (rotatedOffset.Y < minY)
                        {
                            minY = rotatedOffset.Y;
                        }
                        if (rotatedOffset.Y > maxY)
                        {
                            maxY = rotatedOffset.Y;
                        }
                    }
                }
            }
            // The extremes stay at ±infinity only when no cell was valid in both grids.
            if (minX > maxX || minY > maxY)
            {
                throw new ArgumentOutOfRangeException("surface", "No valid elevations in exported surface");
            }

            double envelopeWidthMeters = maxX - minX;
            double envelopeHeightMeters = maxY - minY;

            int columns;
            // Rounding up makes the grid cover the envelope: 101 m wide with 2 m cells gives 51
            // columns (102 m).
            columns = (int)Math.Ceiling(envelopeWidthMeters / cellSizeInMeters);
            int rows;
            rows = (int)Math.Ceiling(envelopeHeightMeters / cellSizeInMeters);

            // survey configuration to file
            return new DotGpsGridSpecs(cellSizeInMeters, rowDirectionDegrees, masterBenchLocationLL, columns, rows, minX, maxX, minY, maxY);
            
        }

        /// <summary>
        /// Gets a Dot GPS grid, and a 16-bit value array representing its elevation points,  via relocating and resizing an existing grid in Trimble's Dot GPS grid format
        /// </summary>
        /// <param name="serializableGridLayer">From the surface</param>
        /// <param name="specs">Columns, rows, cell size, orientation and master bench of the Dot GPS grid</param>
        /// <param name="isCutFillGrid">If true, elevations are not made relative to the master bench altitude</param>
        /// <returns>A Tuple containing the grid in Dot GPS format, the master bench location in Lat/Long/Z, and the dataset for the grid</returns>
        public static Tuple<Grid, XYZPoint, Int16[]> GetDotGpsGridFromUtmGrid(SerializableGridLayer serializableGridLayer, DotGpsGridSpecs specs, bool isCutFillGrid = false)
        {
            // Resamples a UTM layer onto the rotated grid from the specs; values are
            // quarter-centimetres relative to the master bench altitude, or left absolute for
            // cut/fill.
            int columns = specs.columns;
            int rows = specs.rows;
            var utmEnvelope = serializableGridLayer.Envelope;
            double cellSize = specs.cellSize;
            Point pll;
            Int16[] dotgpsDataArray;
            var gridData = serializableGridLayer.Grid;
            var gridNullValue = serializableGridLayer.NullValue;

            var gridStruct = new Grid();

            double rowDirectionDegrees = specs.rowDirectionDegrees;

            // The origin of the grid in Lat/Long
            var envelopeWidthMeters = specs.maxX - specs.minX;
            var envelopeHeightMeters = specs.maxY - specs.minY;
            Point MasterBench = new Point(specs.masterBenchLocation.X, specs.masterBenchLocation.Y);
            var dotGpsWidthMeters = columns * cellSize;
            var dotGpsHeightMeters = rows * cellSize;

            // The grid is centred on the envelope: half the extra width from rounding up is put on
            // each side. E.g. 102 m grid over a 101 m envelope shifts the corner 0.5 m west.
            Point rotPointDotGps = UnitConversions.RotatePointAroundOrigin(rowDirectionDegrees, new Point(specs.minX - 0.5 * (dotGpsWidthMeters - envelopeWidthMeters), specs.minY - 0.5 * (dotGpsHeightMeters - envelopeHeightMeters)));
            pll = SphericalCoordCalcs.VincentyOffsetPoint(MasterBench, rotPointDotGps.X, rotPointDotGps.Y, 0);
            double surfaceMasterAltitude = isCutFillGrid ? 0 : specs.masterBenchLocation.Z;
            dotgpsDataArray = new Int16[columns * rows];
            int cellIndex = 0;
            // Cells are stored row by row from the origin corner, columns fastest, matching
            // num_points = columns × rows.
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    //Offset from the grid origin in lat/long, then convert to UTM
                    var offsetPointLL = SphericalCoordCalcs.VincentyOffsetPoint(pll, cellSize * c, cellSize * r, rowDirectionDegrees);
                    Point location = CoordsConvert.ConvertLlToUtm(offsetPointLL, serializableGridLayer.UtmZone);

                    Point<int> gridLocation = GridHelpers.GetGridLocation(utmEnvelope, gridData, location);
                    if (gridLocation.X < 0 || gridLocation.X >= gridData.GetLength(0)
                        || gridLocation.Y < 0 || gridLocation.Y >= gridData.GetLength(1))
                    {
                        //Out of bounds, set to null
                        dotgpsDataArray[cellIndex++] = Int16.MinValue;
                        continue;
                    }

                    double readGrid = RasterMorphs.GetRasterValueClosestQuad(gridData, utmEnvelope, gridNullValue, location.X, location.Y);
                    if (readGrid != gridNullValue)
                    {
                        // Elevation is stored in 1/400 m: 1.234 m above the bench becomes 494.
                        // Differences beyond about ±81.9 m do not fit the 16-bit value.
                        dotgpsDataArray[cellIndex++] = (Int16)Math.Round((readGrid - surfaceMasterAltitude) * 100 * 4, 0, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        dotgpsDataArray[cellIndex++] = Int16.MinValue;
                    }
                }
            }

            // A master bench at exactly 0,0 is treated as "not given".
            if (specs.masterBenchLocation.X == 0 && specs.masterBenchLocation.Y == 0)
            {
                // No master bench given: the grid origin is the benchmark
                gridStruct.origin = new Real_2D_Point() { x = 0, y = 0 };
            }
            else
            {
                double xmDistance = SphericalCoordCalcs.VincentyDistance(MasterBench, new Point(pll.X, specs.masterBenchLocation.Y));
                double ymDistance = SphericalCoordCalcs.VincentyDistance(MasterBench, new Point(specs.masterBenchLocation.X, pll.Y));
                double xSign = pll.X < specs.masterBenchLocation.X ? -1 : 1;
                double ySign = pll.Y < specs.masterBenchLocation.Y ? -1 : 1;

                // The origin is the corner's offset from the bench in grid axes, stored in quarter
                // metres; Convert.ToInt16 throws if it exceeds about ±8191 m.
                Point origin = UnitConversions.RotatePointAroundOrigin(-rowDirectionDegrees,
                    new Point(xSign * xmDistance, ySign * ymDistance));

                gridStruct.origin = new Real_2D_Point() { x = Convert.ToInt16(origin.X * 4), y = Convert.ToInt16(origin.Y * 4) };
            }
            gridStruct.num_points = (UInt32)(columns * rows);
            // Precision is cell size in quarter metres, truncated: a 2 m cell gives 8.
            gridStruct.precision = (UInt16)(cellSize * 4);
            // Size is the far corner, origin plus (count − 1) cells in quarter metres; ColumnCount
            // and RowCount invert this.
            gridStruct.size = new Real_2D_Point() { x = (Int16)(((columns - 1) * (cellSize) * 4) + gridStruct.origin.x), y = (Int16)(((rows - 1) * (cellSize) * 4) + gridStruct.origin.y) };
            gridStruct.smallest = new Real_1D_Point() { z = 0 };
            
            if(specs.masterBenchLocation.X == 0 && specs.masterBenchLocation.Y == 0)
            {
                return new Tuple<Grid, XYZPoint, Int16[]>(gridStruct,
                    new XYZPoint(pll.X, pll.Y, specs.masterBenchLocation.Z), dotgpsDataArray);
            }
            else
            {
                return new Tuple<Grid, XYZPoint, Int16[]>(gridStruct,
                    specs.masterBenchLocation, dotgpsDataArray);
            }
            
        }


        /// <summary>
        /// Each section line becomes one section; an empty list gives no sections.
        /// </summary>
        List<Section> getSectionsFromSectionLines(List<List<Point>> sectionLines, XYZPoint masterBench)
        {
            var sections = new List<Section>(sectionLines.Count);
            foreach (var sectionLine in sectionLines)
            {
                sections.Add(getSectionFromSectionLine(sectionLine, masterBench));
            }
            return sections;
        }

        Section getSectionFromSectionLine(List<Point> sectionLine, XYZPoint masterBench)
        {
            Section dg = new Section() { points = new List<Real_3D_Point>() };
            Point mBench = new Point(masterBench.X, masterBench.Y);
            for (int i = 0; i < sectionLine.Count; i++)
            {
                Real_3D_Point sectionPoint = new Real_3D_Point();
                // Points are taken as lat/long, and their offsets from the bench are not rotated,
                // unlike benchmarks and grids.
                short signX = (short)Math.Sign(sectionLine[i].X - masterBench.X);
                short signY = (short)Math.Sign(sectionLine[i].Y - masterBench.Y);
                Point pll = new Point(sectionLine[i].X, sectionLine[i].Y);
                Point pllx1 = new Point(pll.X, masterBench.Y);
                var xDistance = SphericalCoordCalcs.VincentyDistance(mBench, pllx1);
                var yDistance = SphericalCoordCalcs.VincentyDistance(pllx1, pll);
                // Offsets are stored in quarter metres with z left at zero.
                sectionPoint.x = (Int16)(Math.Round(4 * signX * (xDistance)));
                sectionPoint.y = (Int16)(Math.Round(4 * signY * (yDistance)));
                sectionPoint.z = 0;

                dg.points.Add(sectionPoint);
            }

            return dg;
        }

        private static Point latlon(Point p, string utmZoneNs)
        {
            return CoordsConvert.ConvertUtmToLl(p, utmZoneNs);
        }
    }
}
