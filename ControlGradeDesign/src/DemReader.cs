/*
 * Reads a DEM text file made of 1024-character A and B records and turns it into one elevation
 * layer in UTM metres. Read pulls records one at a time through getNextRecordFromBuffer, parses
 * the first as a DemARecord and each later group as a DemBRecord whose samples may continue over
 * several records, then sets Rows and Columns from the union of the B record extents. Elevations
 * lazily lays the B record columns into a grid, and GetElevations reprojects lat/lon data to UTM
 * when needed, resamples to an acceptable cell size and wraps the result. The zone lookup caches
 * its answer on the reader, so later calls reuse the first detection. The static Parse helpers
 * read inclusive character ranges for both record classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

using DotSpatial.Projections;
using ControlLayerManagement.Models;
using MapLib;

namespace ControlGradeDesign
{
    /// <summary>
    ///  Implements the reader for DEM data imports
    ///  
    /// The DEM data format includes a number of records
    /// 
    /// A (Type and Location) Recod
    /// B (Elevation Matrix Header) Recod
    /// 
    /// Expected to work with either UTM or Lat/Lon ELevations Matrices
    /// </summary>


    public class DemReader : ElevationsReader
    {
        /// <summary>
        /// Set by Read or GetUtmZone; resolutions, units and zone all come from it, so the other
        /// members assume it is populated first.
        /// </summary>
        public DemARecord ARecord { get; private set; }
        /// <summary>
        /// One entry per column with a positive row count, in file order; Read appends and never
        /// clears, so reading a second file on the same instance adds to these.
        /// </summary>
        public List<DemBRecord> BRecords { get; } = new List<DemBRecord>();

        /// <summary>
        /// Rows and Columns are set only at the end of Read; they are zero before then, so reading
        /// Elevations earlier would build and cache an empty grid.
        /// </summary>
        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public Rect Extent
        {
            get
            {
                // Computed from the B records and cached; an empty result (no samples read yet)
                // leaves the cache empty, so the union is tried again on the next access.
                if (_extent.IsEmpty)
                {
                    if (BRecords.Count > 0)
                    {
                        // Each B record covers one column a cell wide, so the union spans all
                        // columns, e.g. columns at X 1000 to 1030 with 10 m cells give X 995 to
                        // 1035.
                        _extent = BRecords[0].Extent;

                        for (int iB = 1; iB < BRecords.Count; iB++)
                            _extent.Union(BRecords[iB].Extent);
                    }
                }

                return _extent;
            }
        }
        private Rect _extent = Rect.Empty;

        /// <summary>
        /// Lazily built by the Elevations getter and kept; indexed [column, row] with row 0 at the
        /// north edge.
        /// </summary>
        private double[,] _elevations;
        public double[,] Elevations
        {
            get
            {
                if (_elevations == null)
                {
                    // Every cell starts at double.MaxValue, the same marker ReadSamples writes for
                    // NO_DATA, so cells no B record reaches read as missing.
                    _elevations = GridHelpers.InitializeGridWithValue<double>(Columns, Rows, double.MaxValue);

                    foreach (DemBRecord bRecord in BRecords)
                    {
                        // The extent starts half a cell before the first column, so the floor
                        // lands on the column index: XY0.X 1030, Extent.X 995 and 10 m resolution
                        // give floor(3.5) = 3.
                        int iX0 = (int)Math.Floor((bRecord.XY0.X - Extent.X) / ARecord.XResolution);
                        // The same half-cell offset gives the grid row of the column's first
                        // sample, counted up from the southern edge.
                        int iY0 = (int)Math.Floor((bRecord.XY0.Y - Extent.Y) / ARecord.YResolution);

                        for (int iSample = 0; iSample< bRecord.Rows; iSample++)
                        {
                            // Samples run south to north but grid rows run north to south, so the
                            // row is flipped: with 100 rows, iY0 0 and the first sample, iY is 99.
                            int iY = Rows - (iY0 + iSample) - 1;
                            // Indices outside the grid are skipped rather than throwing.
                            if (iX0 < 0 || iX0 >= Columns || iY < 0 || iY >= Rows) continue;
                            _elevations[iX0, iY] = bRecord.Samples[iSample];
                        }
                    }
                }

                return _elevations;
            }
        }

        /// <summary>
        /// Applied to horizontal and vertical values stored in feet.
        /// </summary>
        public const double FEET_TO_METERS = 0.3048;

        /// <summary>
        /// Every record handed to the record classes is exactly this many characters; the A record
        /// constructor requires at least this many.
        /// </summary>
        public const int BLOCK_SIZE = 1024;
        /// <summary>
        /// Characters pulled from the stream per refill of the working buffer in
        /// getNextRecordFromBuffer.
        /// </summary>
        public const int RUNNING_BUFFER_SIZE = 4096;
        /// <summary>
        /// Raw sample value meaning no data; ReadSamples turns it into double.MaxValue.
        /// </summary>
        public const int NO_DATA = -32767;

        /// <summary>
        /// Numeric values match the ground units code in the A record, which is cast straight to
        /// this enum.
        /// </summary>
        public enum MeasureUnits { Radian = 0, Feet = 1, Meters = 2, ArcSeconds = 3 }
        /// <summary>
        /// Cast from the single process code character of the A record; an unreadable character
        /// parses to 0.
        /// </summary>
        public enum ProcessCodes {
            AutocorrelationResampleSimpleBilinear = 1, 
            ManualProfileGRIDEMSimpleBilinear = 2,
            DLGHysographyCTOG8DirectionLinear = 3,
            DCASS4DirectionLinearInterpolation = 4, 
            DLGHypsographyLINETRACE = 5, DLGHypsographyCPSANUDEMGRASSComplexPolynomial = 5, 
            ElectronicImaging = 6
        };
        /// <summary>
        /// Reads the file and returns a single elevation layer in UTM metres. Lat/lon matrices are
        /// reprojected to the file's own UTM zone, and the grid is resampled whenever its cell
        /// width or origin is off the acceptable grid. targetUtmZone, targetUtmNs and pixelSize are
        /// not used in this body.
        /// </summary>
        public override List<LayerVariables> GetElevations(string path, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2)
        {

            // Fills ARecord, BRecords, Rows and Columns; Extent and Elevations below depend on all
            // of them.
            Read(path, progressCallback);

            Rect extent = Extent;

            int utmZone;
            string utmNs;
            // Zone comes from the A record, or is reused from an earlier detection on this
            // instance.
            getUtmZone(out  utmZone, out utmNs);
            RasterStore rasterStore = new RasterStore();

            double resolution;
            double[,] grid;
            // Only geographic DEMs (ground reference code 0) are reprojected; projected ones
            // already carry metre coordinates after the A record unit conversion.
            if (ARecord.IsLatLon)
            {
                if (progressCallback != null)
                    progressCallback(this, new ProgressChangedEventArgs(90, "Reprojecting " + Path.GetFileName(path)));

                // Get an approximate average grid cell size
                resolution = GridHelpers.GetNearestAcceptableGridCellSize(ImportUtility.GetAverageLonLatGridCellSizeinMeters(Elevations, Extent, utmZone, utmNs),false);


                // Produces a new grid and its UTM extent, using the raster store's null value for
                // missing cells; the target cell size is the acceptable size nearest the average
                // lon/lat cell size in metres.
                LlGrid2UtmGrid.ReprojectLlToUtm(Elevations, Extent, rasterStore.NullValue,
                                out grid, out Rect utmExtent, resolution, utmZone, utmNs, progressCallback);

                rasterStore.Envelope = utmExtent;
            }
            else
            {
                // Projected grids are passed on as built.
                grid = Elevations;
                rasterStore.Envelope = extent;
            }

            rasterStore.UTMZone = utmZone;
            rasterStore.UTMNS = utmNs;
            rasterStore.SetGrid(grid);
            // Stays the same store unless the resample below replaces it.
            RasterStore termporaryEleRasterStore = rasterStore;

            // Resampling happens if either test fails: a width that is already acceptable still
            // triggers it when the envelope's X or Y corner is not a multiple of that size.
            double acceptableLargeGridCellSize = GridHelpers.GetNearestAcceptableGridCellSize(rasterStore.CellWidth, true);
            if (rasterStore.CellWidth != acceptableLargeGridCellSize ||
               (!GridHelpers.NumberIsAMultipleOfGridCellSize(rasterStore.Envelope.X, acceptableLargeGridCellSize) ||
               !GridHelpers.NumberIsAMultipleOfGridCellSize(rasterStore.Envelope.Y, acceptableLargeGridCellSize)))
            {
                // The resample target is the nearest acceptable small size, which may differ from
                // the large size tested above.
                resolution = GridHelpers.GetNearestAcceptableGridCellSize(rasterStore.CellWidth);  // Use acceptable small grid cell size

                if (progressCallback != null) progressCallback(this, new ProgressChangedEventArgs(95, "Resampling " + Path.GetFileName(path)));
                termporaryEleRasterStore = RasterMorphs.ResampleRasterStore(rasterStore, resolution);
            }

            ElevationLayerVariables eleLayerVariables =
                new ElevationLayerVariables(termporaryEleRasterStore)
                {
                    DisplayName = "Elevations",
                    SourceFile = path,
                    DataUnits = "METERS"
                };

            // DataUnits is METERS because every elevation was scaled by zFactor during parsing.
            return new List<LayerVariables>() { eleLayerVariables };
        }

        // unused base override
        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2)
        {

            return null;
        }


        /// <summary>
        /// Split set for free-format fields in the Parse helpers; only spaces separate tokens, so
        /// tabs stay inside a token.
        /// </summary>
        public static char[] SEPARATOR = new char[] { ' ' };

        /// <summary>
        /// Returns how many UTM zones the file spans and outputs the zone and hemisphere. A cached
        /// detection answers at once; otherwise only the first BLOCK_SIZE characters are read and
        /// parsed as the A record, without the line-break handling Read uses, so this relies on the
        /// A record filling those characters.
        /// </summary>
        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null)
        {
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            if (_utmDetected) return _utmZonesSpan;

            using (StreamReader reader = new StreamReader(filename, Encoding.ASCII))
            {
                char[] data = new char[BLOCK_SIZE];

                reader.Read(data, 0, BLOCK_SIZE);
                ARecord = new DemARecord(data);

                reader.Close();
            }

            return getUtmZone(out utmZone, out utmNs);

        }
        /// <summary>
        /// Derives zone, hemisphere and span from ARecord and stores them in the cache fields that
        /// GetUtmZone and GetElevations both read; the first result is kept for the life of the
        /// instance.
        /// </summary>
        private int getUtmZone(out int utmZone, out string utmNs)
        {
            int utmZonesSpan;

            if (_utmDetected)
            {
                utmZone = _utmZone;
                utmNs = _utmZoneNs;
                return _utmZonesSpan;
            }


            if (ARecord.IsLatLon)
            {
                double llExtentMinX = ARecord.SouthWestCorner.X;
                double llExtentMinY = ARecord.SouthWestCorner.Y;
                double llExtentMaxX = ARecord.NorthEastCorner.X;
                double llExtentMaxY = ARecord.NorthEastCorner.Y;

                // Zones of the south-west and north-east corners bound the span, latitude passed
                // first: zones 17 and 18 in one hemisphere give 2, and the same corners across the
                // equator give 4.
                utmZone = CommonLib.HelperCode.CoordsConvert.GetUtmZone(llExtentMinY, llExtentMinX);
                int utmZone2 = CommonLib.HelperCode.CoordsConvert.GetUtmZone(llExtentMaxY, llExtentMaxX);

                utmNs = CommonLib.HelperCode.CoordsConvert.GetUtmNS(llExtentMinY, llExtentMinX);
                string utmNs2 = CommonLib.HelperCode.CoordsConvert.GetUtmNS(llExtentMaxY, llExtentMaxX);

                utmZonesSpan = Math.Abs(utmZone2 - utmZone) + 1;
                if (utmNs != utmNs2) utmZonesSpan *= 2;
            }
            else
            {
                // Projected files take the zone from the A record, with hemisphere S only when its
                // south-west northing was negative.
                utmZone = ARecord.UtmZone;
                utmNs = ARecord.UtmZoneNs;
                utmZonesSpan = 1;
            }

            _utmZone = utmZone;
            _utmZoneNs = utmNs;
            _utmZonesSpan = utmZonesSpan;
            _utmDetected = true;

            return _utmZonesSpan;

        }
        /// <summary>
        /// Parses the whole file into ARecord and BRecords, reporting progress by characters
        /// consumed, then sets Columns and Rows. Throws InvalidDataException when either resolution
        /// is not positive, which also rejects NaN, because the extent and grid index arithmetic
        /// divide by them.
        /// </summary>
        public void Read(string filename, ProgressChangedEventHandler progressChanged)
        {

            // Used only for progress percentages.
            int fileLength = (int)(new FileInfo(filename).Length);
            int readLength = 0;

            int lastPercentageReported = 0;
            // Working buffer shared with getNextRecordFromBuffer by ref; it holds characters read
            // from the stream but not yet returned as a record.
            char[] buffer = new char[0];


            using (StreamReader reader = new StreamReader(filename, Encoding.ASCII))
            {
                char[] data;

                // The first record is the A record
                data = getNextRecordFromBuffer(ref buffer, reader);
                // Every returned record is BLOCK_SIZE characters regardless of its text length, so
                // progress counts 1024 per record.
                readLength += data.Length;

                ARecord = new DemARecord(data);

                if (!(ARecord.XResolution > 0) || !(ARecord.YResolution > 0))
                    throw new InvalidDataException("Invalid DEM spatial resolution in " + Path.GetFileName(filename));

                int rows = 0;
                int rowsToRead;
                int startIndex;
                DemBRecord bRecord = null;

                // Continues while characters remain in the working buffer or the stream; rows
                // counts samples still owed to the current B record, and zero means the next
                // record opens a new one.
                while (buffer.Length > 0 || !reader.EndOfStream)
                {
                    data = getNextRecordFromBuffer(ref buffer, reader);
                    readLength += data.Length;

                    if (rows == 0)
                    {
                        // At this point this is a B record, let's make the B record and get away
                        bRecord = new DemBRecord(ARecord, data);
                        rows = bRecord.Rows;
                        // Records with no rows, such as profile records, are never added, and the
                        // loop moves on to look for the next header.
                        if (rows <= 0)
                        {
                            rows = 0;
                            continue;
                        }

                        BRecords.Add(bRecord);

                        rowsToRead = rows;
                        // After the 144-character header, (1024 - 144) / 6 rounds down to 146
                        // six-character samples in the first record.
                        if (rowsToRead > 146) rowsToRead = 146;
                        startIndex = 144;
                    }
                    else
                    {
                        rowsToRead = rows;
                        // Continuation records hold only samples, 1024 / 6 rounding down to 170. A
                        // 400-row column thus takes 146, then 170, then 84 samples before rows
                        // returns to 0.
                        if (rowsToRead > 170) rowsToRead = 170;
                        startIndex = 0;
                    }


                    // Samples accumulate in the B record across calls, so records must be
                    // processed in file order.
                    bRecord.ReadSamples(data, startIndex, rowsToRead);

                    rows -= rowsToRead;

                    // Don't report progress too much
                    int percentageOfCompletion = 100 * readLength / fileLength;
                    // Progress fires only when the whole-number percentage rises, not on every
                    // record.
                    if (percentageOfCompletion > lastPercentageReported)
                    {
                        if (progressChanged != null)
                            progressChanged(this, new ProgressChangedEventArgs(percentageOfCompletion, "Reading " + Path.GetFileName(filename)));
                        lastPercentageReported = percentageOfCompletion;
                    }

                }


                reader.Close();
            }

            // Rounding absorbs floating error, e.g. a 40.0000001 m wide extent at 10 m resolution
            // gives 4 columns.
            this.Columns = (int)Math.Round(Extent.Width / ARecord.XResolution);
            this.Rows = (int)Math.Round(Extent.Height / ARecord.YResolution);
        }

        /// <summary>
        /// Returns the next record as a new BLOCK_SIZE array, zero-padded past its text, and
        /// removes it plus surrounding line breaks from the working buffer. A record ends at the
        /// first CR or LF within BLOCK_SIZE characters, or after exactly BLOCK_SIZE characters when
        /// none occurs, so files with and without line breaks both read.
        /// </summary>
        private char[] getNextRecordFromBuffer(ref char[] buffer, StreamReader reader)
        {

            char[] result = new char[BLOCK_SIZE];
            bool textFound = false;

            // Tops up with up to RUNNING_BUFFER_SIZE characters whenever no more than one record
            // remains, so a full record is normally present for the scan below.
            if (buffer.Length <= BLOCK_SIZE)
            {
                char[] readBuffer = new char[RUNNING_BUFFER_SIZE];
                int length = reader.Read(readBuffer, 0, RUNNING_BUFFER_SIZE);

                if (length > 0)
                {
                    char[] newBuffer = new char[buffer.Length + length];
                    // Buffer.BlockCopy counts bytes, so char counts are doubled.
                    Buffer.BlockCopy(buffer, 0, newBuffer, 0, 2 * buffer.Length);
                    Buffer.BlockCopy(readBuffer, 0, newBuffer, 2 * buffer.Length, 2 * length);

                    buffer = newBuffer;
                }
            }

            // Line breaks left before the data are dropped so the scan starts on record text.
            while (buffer.Length > 0 && (buffer[0] == '\r' || buffer[0] == '\n'))
            {
                buffer = deleteLeadingCharsFromBuffer(buffer, 1);
            }

            for (int i = 0; i < BLOCK_SIZE && i < buffer.Length; i++)
            {
                if (buffer[i] == '\r')
                {
                    // Only the text before the break is copied; the break itself is left for the
                    // trimming loop below.
                    Buffer.BlockCopy(buffer, 0, result, 0, 2 * i);
                    buffer = deleteLeadingCharsFromBuffer(buffer, i);
                    textFound = true;
                    break;
                }

                if (buffer[i] == '\n')
                {
                    Buffer.BlockCopy(buffer, 0, result, 0, 2 * i);
                    buffer = deleteLeadingCharsFromBuffer(buffer, i);
                    textFound = true;
                    break;
                }
            }

            if (!textFound)
            {
                // No break within a record length: take a fixed BLOCK_SIZE slice, or whatever
                // remains at the end of the file.
                int length = Math.Min(BLOCK_SIZE, buffer.Length);
                Buffer.BlockCopy(buffer, 0, result, 0, 2 * length);
                buffer = deleteLeadingCharsFromBuffer(buffer, length);
            }

            // Stripping trailing breaks now lets Read's loop end when only a final newline is
            // left.
            while (buffer.Length > 0 && (buffer[0] == '\r' || buffer[0] == '\n'))
            {
                buffer = deleteLeadingCharsFromBuffer(buffer, 1);
            }

            return result;


        }

        private char[] deleteLeadingCharFromBuffer(char[] buffer)
        {
            return deleteLeadingCharsFromBuffer(buffer, 1);
        }

        /// <summary>
        /// Returns a new array without the first count characters; count must not exceed the buffer
        /// length.
        /// </summary>
        private char[] deleteLeadingCharsFromBuffer(char[] buffer, int count)
        {
            char[] newBuffer = new char[buffer.Length - count];
            Buffer.BlockCopy(buffer, 2 * count, newBuffer, 0, 2 * newBuffer.Length);
            return newBuffer;
        }
        /// <summary>
        /// start and end are inclusive zero-based indices, so columns 1 to 40 of the format table
        /// are 0 to 39 here; surrounding whitespace is trimmed.
        /// </summary>
        public static string ParseString(char[] buffer, int start, int end)
        {
            return (new string(buffer, start, end - start + 1)).Trim();
        }

        /// <summary>
        /// Returns 0 when the field is blank or unparseable; D is rewritten as E as in the other
        /// parsers.
        /// </summary>
        public static int ParseInt(char[] buffer, int start, int end)
        {
            int result;
            int.TryParse(ParseString(buffer, start, end).Replace("D", "E"), out result);
            return result;
        }

        /// <summary>
        /// With tokenLength &lt;= 0 the range is split on spaces; otherwise it is cut into whole
        /// fixed-width tokens, e.g. 0 to 11 at width 6 gives two, and a trailing partial token is
        /// ignored. Tokens that fail to parse stay 0, so the array length always equals the token
        /// count.
        /// </summary>
        public static int[] ParseInts(char[] buffer, int start, int end, int tokenLength = -1)
        {
            string[] stringValues;

            if (tokenLength <= 0)
            {
                stringValues = ParseString(buffer, start, end).Replace("D", "E").Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                stringValues = new string[(end - start + 1) / tokenLength];
                int index = 0;
                for (int iRemainingCount = stringValues.Length; iRemainingCount > 0; iRemainingCount--)
                {
                    stringValues[index++] = new string(buffer, start, tokenLength).Replace("D", "E");
                    start = start + tokenLength;
                }
            }

            int[] results = new int[stringValues.Length];
            for (int i = 0; i < stringValues.Length; i++)
            {
                int value;
                if (int.TryParse(stringValues[i], out value))
                {
                    results[i] = value;
                }
            }
            return results;
        }

        /// <summary>
        /// Parses with the invariant culture so a period is the decimal point whatever the machine
        /// locale; D exponents such as 1.5D+03 become E exponents first, and failures give 0.
        /// </summary>
        public static double ParseDouble(char[] buffer, int start, int end)
        {
            double result;
            double.TryParse(ParseString(buffer, start, end).Replace("D", "E"), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out result);
            return result;
        }

        /// <summary>
        /// Same tokenising as ParseInts, with unparseable tokens left as 0; 816 to 851 at width 12
        /// gives three values.
        /// </summary>
        public static double[] ParseDoubles(char[] buffer, int start, int end, int tokenLength = -1)
        {
            string[] stringValues;

            if (tokenLength <= 0)
            {
                stringValues = ParseString(buffer, start, end).Replace("D", "E").Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                stringValues = new string[(end - start + 1) / tokenLength];
                int index = 0;
                for (int iRemainingCount = stringValues.Length; iRemainingCount > 0; iRemainingCount--)
                {
                    stringValues[index++] = new string(buffer, start, tokenLength).Replace("D", "E");
                    start = start + tokenLength;
                }
            }

            double[] results = new double[stringValues.Length];
            for (int i = 0; i < stringValues.Length; i++)
            {
                double value;
                if (double.TryParse(stringValues[i], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    results[i] = value;
                }
            }
            return results;
        }
    }
    /// <summary>
    /// Parses the 1024-character header record: identity, reference system, units, corners,
    /// elevation range and resolutions. Horizontal values are stored in metres or degrees and
    /// vertical values in metres, so callers never see the raw units.
    /// </summary>
    public class DemARecord
    {
        public string Filename { get; private set; }
        public string FreeFormatText { get; private set; }
        public string SEGeographicCorner { get; private set; }

        public DemReader.ProcessCodes ProcessCode { get; private set; }

        public string SectionalIndicator { get; private set; }

        public string OriginCode { get; private set; }
        public int DemLevelCode { get; private set; }
        public int ElevationPatternCode { get; private set; }
        public int GroundRefSystemCode { get; private set; }
        public int GroundRefSystemZone { get; private set; }
        public double[] ProjectionParams { get; private set; }

        public DemReader.MeasureUnits GroundUnits { get; private set; }
        public DemReader.MeasureUnits ElevationUnits { get; private set; }

        public int PolygonSides { get; private set; }
        public double MinElevation { get; private set; }
        public double MaxElevation { get; private set; }
        public double RefAngle { get; private set; }
        public int ElevationsAccuracyCode { get; private set; }

        public double XResolution { get; private set; }
        public double YResolution { get; private set; }
        public double ZResolution { get; private set; }
        public Point SouthWestCorner { get; private set; }
        public Point NorthWestCorner { get; private set; }
        public Point SouthEastCorner { get; private set; }
        public Point NorthEastCorner { get; private set; }

        public int UtmZone { get; private set; }
        public string UtmZoneNs { get; private set; }
        /// <summary>
        /// Code 0 marks geographic coordinates; every other code is treated as UTM by the rest of
        /// the reader.
        /// </summary>
        public bool IsLatLon { get { return GroundRefSystemCode == 0; } }

        public DemARecord(char[] data)
        {
            if (data == null)
                throw new ArgumentNullException("Data cannot be null", "data");

            if (data.Length < 1024) throw new ArgumentException("Not enough data (1024 characters required)");


            // Element                            Start  End  De Format
            // De 1.     'A' Record Identifier     1     1    1  A1
            Filename = DemReader.ParseString(data, 0, 39);   // De 1A.  S Quad/File Name       7    40   A40
            FreeFormatText = DemReader.ParseString(data, 40, 79);  //De 1B.  F Quad Free Text    41    80   A40
            SEGeographicCorner = DemReader.ParseString(data, 109, 134);  //De 1C.  S E Geographic Corner   110   135   A26
            // Process code is the single character at index 135.
            ProcessCode = (DemReader.ProcessCodes)DemReader.ParseInt(data, 135, 135);
            SectionalIndicator = DemReader.ParseString(data, 137, 139);   //De 1E. I Section Indicator    138   140   A3

            OriginCode = DemReader.ParseString(data, 140, 143);      //De 2.  I Origin Code          141   144   A4
            DemLevelCode = DemReader.ParseInt(data, 144, 149);    //De 3.  I DEM Level Code       145   150   I6
            ElevationPatternCode = DemReader.ParseInt(data, 150, 155);      // De 4.  I Elevation Pattern        151   156   I6
            GroundRefSystemCode = DemReader.ParseInt(data, 156, 161);     // De 5.  I Ground Ref. System       157   162   I6
            GroundRefSystemZone = DemReader.ParseInt(data, 162, 167);      // De 6A. I Ground Ref. System Zone  163   168   I6
            // Split on spaces, so the number of parameters depends on the text.
            ProjectionParams = DemReader.ParseDoubles(data, 168, 527, -1); // De 6B-F. R*(15) Project. Params   169   528   D24.15
            GroundUnits = (DemReader.MeasureUnits)DemReader.ParseInt(data, 528, 533);        // De 7.  I Ground  Units            529   534   I6
            int elevUnit = DemReader.ParseInt(data, 534, 539);
            // Only code 1 means feet; every other elevation code is treated as metres.
            ElevationUnits = elevUnit == 1 ? DemReader.MeasureUnits.Feet : DemReader.MeasureUnits.Meters;


            // DEM GROUND UNITS Codes
            //  1 = Feet
            //  2 = Meters
            //  3 = Arc-seconds
            //  
            // DEM ELEVATION UNITS Codes
            //  1 = Feet
            //  2 = Meters
            // (Other codes may apply)

            // From http://nsidc.org/data/docs/daac/nsidc0081_usgs_05min_dem/appendix_a.html
            // The DSI 'A' file records (latitude, longitude  and
            // elevation) are always in meters, except for UTM-projected DEMs. For UTM-projected DEMs, the elevation is always in
            // meters, but the UTM X and Y coordinates may be in
            // feet or meters.

            double xyFactor = 1;
            // Feet become metres, arc-seconds become degrees (1/3600) and radians become degrees;
            // metres keep factor 1.
            if (GroundUnits == DemReader.MeasureUnits.Feet)
                xyFactor = DemReader.FEET_TO_METERS;
            else if (GroundUnits == DemReader.MeasureUnits.ArcSeconds)
                xyFactor = 1.0 / (60 * 60);
            else if (GroundUnits == DemReader.MeasureUnits.Radian)
                xyFactor = 180 / Math.PI;

            double zFactor = ElevationUnits == DemReader.MeasureUnits.Feet ? DemReader.FEET_TO_METERS : 1;

            PolygonSides = DemReader.ParseInt(data, 540, 545);   // De 8.  I Polygon  Sides           541   546   I6
            // De 9.  R*(30) 15 Corners         547   735   24F12.2

            if (!IsLatLon)
            {
                // Projected files default to the northern hemisphere; the corner check below may
                // switch this.
                UtmZone = GroundRefSystemZone;
                UtmZoneNs = "N";
            }

            // 192 characters cut into eight 24-character values: X,Y pairs for the south-west,
            // north-west, north-east and south-east corners in that order.
            double[] verticesX = DemReader.ParseDoubles(data, 546, 737, 24);

            double yAdj = 0;
            // A negative south-west northing marks the southern hemisphere; the standard
            // 10,000,000 m UTM false northing is then added to all four corners.
            if (verticesX[1] < 0 && !IsLatLon)
            {
                yAdj = 10000000;
                UtmZoneNs = "S";
            }

            SouthWestCorner = new Point(verticesX[0] * xyFactor, verticesX[1] * xyFactor + yAdj);
            NorthWestCorner = new Point(verticesX[2] * xyFactor, verticesX[3] * xyFactor + yAdj);
            NorthEastCorner = new Point(verticesX[4] * xyFactor, verticesX[5] * xyFactor + yAdj);
            SouthEastCorner = new Point(verticesX[6] * xyFactor, verticesX[7] * xyFactor + yAdj);

            // Two 24-character values: minimum then maximum elevation.
            double[] zMinMaxs = DemReader.ParseDoubles(data, 738, 785, 24);
            MinElevation = zMinMaxs[0] * zFactor;
            MaxElevation = zMinMaxs[1] * zFactor;

            RefAngle = DemReader.ParseDouble(data, 786, 809);    // De 11. R Angle                    787   810   D24.15
            ElevationsAccuracyCode = DemReader.ParseInt(data, 810, 815);  // De 12. I Accuracy Code            811   816   I6
                                                                          // De 13. R*(15) Spatial Res         817   851   3F12.2
            double[] resolutions = DemReader.ParseDoubles(data, 816, 851, 12);
            // Resolutions share the ground unit factor, so a 1 arc-second spacing becomes 1/3600
            // degree, matching the corner coordinates.
            XResolution = resolutions[0] * xyFactor;
            YResolution = resolutions[1] * xyFactor;
            ZResolution = resolutions[2] * zFactor;

            // De 14. I*(12) Profiles / Matrix   852   863   12I6


            int[] matrix = DemReader.ParseInts(data, 852, 863, 6);

            int rows = matrix[0];
            int columns = matrix[1];
        }
    }

    /// <summary>
    ///  Used for both Profile and Matrix  DEM B records
    /// </summary>
    public class DemBRecord
    {
        public DemARecord ARecord { get; private set; }
        public Point XY0 { get; private set; }
        /// <summary>
        /// Base value added to every sample in ReadSamples.
        /// </summary>
        public double ProfileElevation { get; private set; }

        public int Column { get; private set; }
        public int Rows { get; private set; }

        /// <summary>
        /// Empty until a sample is read; then one cell wide and as tall as the samples read so far,
        /// shifted half a cell left and down from XY0. XY0 (1000, 2000), 10 m cells and 5 samples
        /// give (995, 1995) sized 10 by 50.
        /// </summary>
        public Rect Extent
        {
            get
            {

                if (_sampleIndex == 0) return Rect.Empty; // if we haven't read any samples yet

                //  API returns a rectangle file that is offset one-half the resolution from the reported coordinates
                double minX = XY0.X - ARecord.XResolution / 2;
                double minY = XY0.Y - ARecord.YResolution / 2;

                return new Rect(minX, minY, ARecord.XResolution, _sampleIndex * ARecord.YResolution);
            }
        }

        public double MinElevation { get; private set; }
        public double MaxElevation { get; private set; }

        /// <summary>
        /// Allocated only when Rows is positive; null otherwise.
        /// </summary>
        public double[] Samples { get; private set; }


        /// <summary>
        /// Parses the 144-character header of one column and applies the A record's unit factors to
        /// its origin and elevations, so the A record must be built first.
        /// </summary>
        public DemBRecord(DemARecord aRecord, char[] data)
        {
            if (data == null)
                throw new ArgumentNullException("Data cannot be null", "data");

            if (data.Length < 144) throw new ArgumentException("Not enough data (min. 144 characters required)");

            ARecord = aRecord;

            // Element                            Start  End  De Format
            //... Skipping the De 1. Record ID in the first 6 bytes that was used to determine we have a "B" Record

            int[] columnInfo = DemReader.ParseInts(data, 0, 11, 6);      // De 2.  I Column Number         7    12   I6
            // The column number is the second six-character value of the first 12 characters.
            Column = columnInfo[1];

            int[] rowInfo = DemReader.ParseInts(data, 12, 23, 6);    // De 3.  I Row Number           13    18   I6
            // First value of characters 12 to 23 is the sample count for this column.
            Rows = rowInfo[0];
            if (Rows > 0) Samples = new double[Rows];
            //  note: IRows will be Zero IF this is a Profile record

            double xyFactor = 1;
            if (ARecord.GroundUnits == DemReader.MeasureUnits.Feet)
                xyFactor = DemReader.FEET_TO_METERS;
            else if (ARecord.GroundUnits == DemReader.MeasureUnits.ArcSeconds)
                xyFactor = 1.0 / (60 * 60);
            else if (ARecord.GroundUnits == DemReader.MeasureUnits.Radian)
                xyFactor = 180 / Math.PI;

            double zFactor = ARecord.ElevationUnits == DemReader.MeasureUnits.Feet ? DemReader.FEET_TO_METERS : 1;

            double[] coordinates = DemReader.ParseDoubles(data, 24, 71, 24);            //  De 4-5.  R*(2) X,Y Coordinates 19    72   2D24.15
            double x = coordinates[0] * xyFactor;
            double y = coordinates[1] * xyFactor;
            // Same southern-hemisphere false northing as the A record, decided per column from its
            // own northing.
            if (y < 0 && !ARecord.IsLatLon)
                y += 10000000;

            XY0 = new Point(x, y);
            ProfileElevation = DemReader.ParseDouble(data, 72, 95) * zFactor;        //  De 6.  R Local Elevation       73   96   D24.15
                                                                                     //  De 7.  R*(2) Min/Max Elevations   97   144   2D24.15

            double[] zMinMax = DemReader.ParseDoubles(data, 96, 143, 24);
            MinElevation = zMinMax[0] * zFactor;
            MaxElevation = zMinMax[1] * zFactor;

        }
        /// <summary>
        /// Samples stored so far; kept across ReadSamples calls so continuation records append
        /// rather than overwrite, and it sizes Extent.
        /// </summary>
        private int _sampleIndex = 0;
        /// <summary>
        /// Parses six-character integers from samplesOffset to index 1023, 146 after the header or
        /// 170 from offset 0, and stores at most samples of them. Each becomes raw × ZResolution +
        /// ProfileElevation, e.g. 250 × 1 + 100 = 350; NO_DATA becomes double.MaxValue. Call only
        /// when Rows is positive, since Samples is otherwise null.
        /// </summary>
        public void ReadSamples(char[] data, int samplesOffset, int samples)
        {
            int[] iSamples = DemReader.ParseInts(data, samplesOffset, 1023, 6);     //De 8-11.I*(170) Elevations    149-1024 1021I6
            samples = Math.Min(samples, iSamples.Length);

            for (int iSample = 0; iSample < samples; iSample++)
            {
                double z;
                if (iSamples[iSample] == DemReader.NO_DATA)
                    z = Double.MaxValue;
                else
                    z = iSamples[iSample] * ARecord.ZResolution + ProfileElevation;  // Point elevation is offset from base elevation

                // Values beyond the column's Rows are dropped.
                if (_sampleIndex < this.Samples.Length)
                    Samples[_sampleIndex++] = z;

            }
        }


    }
}
