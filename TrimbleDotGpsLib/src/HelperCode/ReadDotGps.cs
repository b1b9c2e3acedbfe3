/*
 * Parses a big-endian binary .gps field file held fully in memory, and turns its height grids into
 * georeferenced rasters. Read decodes the card header at offset 0, follows its first_field offset
 * to the field block, then walks the linked benches, section lines and hinge lines by their next
 * offsets. It then reads the design and original grids, gathering each block's ToString text into
 * a conversion log. Offsets inside one block point to other blocks, a 0 ends a chain, and a
 * revisited offset throws. CreateRasterStore later projects one returned grid around the field's
 * master benchmark into UTM and resamples it onto a raster with square cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using CommonLib.HelperCode.IO;

using TrimbleDotGpsLib.Trimble;


using MapLib;

using System.Windows;

using CommonLib.HelperCode;

using Raster_Help = MapLib.RasterMorphs;

namespace TrimbleDotGpsLib.HelperCode
{
    /// <summary>
    /// All parsing state lives in locals, so one instance can read several files in turn; the byte
    /// readers and CreateRasterStore are static.
    /// </summary>
    public class ReadDotGps
    {
        /// <summary>
        /// Since the .gps format is proprietary, I currently have no way of telling if a part of 
        /// the file is unrecognized due to a problem I can't control or a bug in my reading of the file
        /// so I made this class to grab and organize the data and print it for my own review. 
        /// It's the only way I thought of to compare it against Trimble Business Center data files.
        /// </summary>
        public GpsFileContents Read(string filename, Action<string, string> callback)
        {
            StringBuilder conversionLog = new StringBuilder();

            //Read the file into a byte array.
            byte[] fileBytes = CommonLib.HelperCode.IO.FileIoHelpers.ReadFileBytes(filename);

            // Card fields are read back to back from offset 0. Each startByte += inside the
            // initializer runs before its own read, since initializers run in order. That gives
            // offsets 0, 4, 8, 12, 16, 18, then the 32-byte name at 20, then 52, 56, 58, 60, 64
            // and 68.
            int startByte = 0;

            //Card block_template
            Card card = new Card
            {
                next_block = GetUint32(fileBytes, startByte),
                first_field = GetUint32(fileBytes, startByte += 4),
                first_free = GetUint32(fileBytes, startByte += 4),
                id = GetUint32(fileBytes, startByte += 4),
                version = GetUint16(fileBytes, startByte += 4),
                revision = GetUint16(fileBytes, startByte += 2),
                name = removeNullChars(Encoding.UTF8.GetString(fileBytes, startByte += 2, 32)),
                date = GetUint32(fileBytes, startByte += 32),
                time = GetUint16(fileBytes, startByte += 4),
                flag = GetUint16(fileBytes, startByte += 2),
                checksum = GetUint32(fileBytes, startByte += 2),
                anti_checksum = GetUint32(fileBytes, startByte += 4),
                first_time = GetUint32(fileBytes, startByte += 4)
            };
            // The card header ends here at byte 72.
            startByte += 4;
            conversionLog.AppendLine(card.ToString());

            //Field block_template
            Field field = getField(fileBytes, (int)card.first_field);
            conversionLog.AppendLine(field.ToString());

            //Benches block_template
            int currentBenchStart = (int)field.first_bench;
            // Benches form a singly linked list that starts at field.first_bench; each bench's
            // next_bench gives the following offset, and 0 ends the list. The visited set turns a
            // looping chain such as 500 to 560 to 500 into an InvalidDataException rather than an
            // endless loop.
            List<Bench> benches = new List<Bench>();
            HashSet<int> visitedBenches = new HashSet<int>();
            while (currentBenchStart > 0)
            {
                if (!visitedBenches.Add(currentBenchStart))
                {
                    throw new InvalidDataException("Benchmark list refers back to an earlier benchmark. File is malformed.");
                }

                Bench bench = getBench(fileBytes, currentBenchStart);
                conversionLog.AppendLine(bench.ToString());
                benches.Add(bench);

                currentBenchStart = (int)bench.next_bench;
            }

            //Sections block_template
            List<List<Real_3D_Point>> sectionLineStrings = new List<List<Real_3D_Point>>();
            // A first_section of 0 means the file has no section lines, and the list then stays
            // empty rather than null; hinges below follow the same rule.
            if (field.first_section > 0)
            {
                sectionLineStrings = getLineStrings(fileBytes, (int)field.first_section);
                // One x,y,z text line per point, with a blank line between line strings.
                StringBuilder sectionString = new StringBuilder();
                foreach (List<Real_3D_Point> pointList in sectionLineStrings)
                {
                    foreach (Real_3D_Point pt in pointList)
                        sectionString.AppendLine(pt.x + "," + pt.y + "," + pt.z);

                    sectionString.AppendLine();
                }
            }

            //Hinges block_template
            List<List<Real_3D_Point>> hingeLineStrings = new List<List<Real_3D_Point>>();
            if (field.first_hinge > 0)
            {
                hingeLineStrings = getLineStrings(fileBytes, (int)field.first_hinge);
                StringBuilder hingeString = new StringBuilder();
                foreach (List<Real_3D_Point> pointList in hingeLineStrings)
                {
                    foreach (Real_3D_Point pt in pointList)
                        hingeString.AppendLine(pt.x + "," + pt.y + "," + pt.z);

                    hingeString.AppendLine();
                }
            }

            //Design Grids block_template
            GridHelper designGridHelper = null;
            GridHelper originalGridHelper = null;

            // The design grid is optional: when first_design is 0, Design stays null and the
            // callback, if one was given, receives a warning instead of an exception.
            if (field.first_design > 0)
            {
                designGridHelper = getGridData(fileBytes, (int)field.first_design, field);
                conversionLog.AppendLine(designGridHelper.Grid.ToString());
            }
            else if (callback != null)
            {
                callback("File Format Issue", "No design map found.");
            }

            // The original grid is optional in the same way; when it is missing, Original stays
            // null.
            if (field.first_original > 0)
            {
                // Pass in the Machine CutFill from the Field.
                originalGridHelper = getGridData(fileBytes, (int)field.first_original, field);
                if (designGridHelper != null)
                {
                    // getGridData has already set num_points to ColumnCount times RowCount or
                    // thrown. This check therefore fires only when the two grids have different
                    // cell counts, such as 40 by 30 (1200) against 40 by 31 (1240). Reading
                    // carries on after the warning.
                    if (originalGridHelper.Grid.num_points != designGridHelper.Grid.num_points)
                    {
                        if (callback != null)
                        {
                            callback("File Format Issue",
                                "The imported .gps file (" + card.name + ") is badly formed and will not display " +
                                "properly in FMX/TMX displays. If it was created with SOLRORA Design v2, please update to the " +
                                "latest version and re-export.");
                        }
                    }
                }

                conversionLog.AppendLine(originalGridHelper.Grid.ToString());
            }
            else if (callback != null)
            {
                callback("File Format Issue", "No cut/fill map found.");
            }

            // Design and Original can be null here, while Benches, Hinges and Sections are always
            // lists, possibly empty.
            GpsFileContents gpsFileContents = new GpsFileContents
            {
                Card = card,
                Field = field,
                Benches = benches,
                Hinges = hingeLineStrings,
                Sections = sectionLineStrings,

                Filename = filename,

                Design = designGridHelper,
                Original = originalGridHelper,

                ConversionLog = conversionLog.ToString()
            };

            return gpsFileContents;
        }

        /// <summary>
        /// Reads the 48-byte grid header, then the signed 16-bit heights after it, and pairs them
        /// with the field in a GridHelper. A header claiming fewer points than the grid has cells
        /// throws, and so do heights that would run past the end of the file; claimed points beyond
        /// the cell count are ignored. Example: 10 columns by 20 rows is 200 cells, so num_points
        /// 250 reads 200 heights (400 bytes) and num_points 150 throws.
        /// </summary>
        private GridHelper getGridData(Byte[] fileBytes, int startByte, Field field)
        {
            Grid grid = getGrid(fileBytes, startByte);

            //Grid Heights block_template
            startByte += 48;

            int gridSize = grid.ColumnCount * grid.RowCount;
            var maxPossiblePoints = Math.Min(gridSize, (int)grid.num_points);

            if (grid.num_points < gridSize ||
                startByte + (2 * maxPossiblePoints) > fileBytes.Length)
            {
                throw new ArgumentOutOfRangeException("num_points",
                    "Expected at least enough points to fill the grid. File is incomplete.");
            }

            // From here on num_points equals the cell count, which the mismatch check in Read
            // relies on.
            grid.num_points = (uint)maxPossiblePoints;
            int[] heights = new int[maxPossiblePoints];
            for (int i = 0; i < maxPossiblePoints; i++)
            {
                heights[i] = GetInt16(fileBytes, startByte);
                startByte += 2;
            }
            return new GridHelper(grid, heights, field);
        }

        /// <summary>
        /// Decodes the fixed grid header field by field. The steps add up to 48 bytes: six 4-byte
        /// links, two 4-byte 2D points, three 2-byte values, the 4-byte num_points, then 2 and 4
        /// unused bytes. This must match the 48 that getGridData skips.
        /// </summary>
        private Grid getGrid(Byte[] fileBytes, int startByte)
        {
            Grid grid = new Grid();

            int workingByte = startByte;

            //Grid block_template
            grid.next_block = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //If its > 1 than there are multiple Grids for this single block.
            grid.next_grid = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Grid block_template
            grid.next_portion_left = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Grid block_template
            grid.next_portion_right = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Grid block_template
            grid.next_portion_up = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Grid block_template
            grid.next_portion_down = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Grid block_template
            // Origin X,Y only 2 dimentional
            grid.origin = GetReal_2D_Point(fileBytes, workingByte);
            // Each 2D point is two 16-bit integers, hence the 4-byte step here and after size.
            workingByte += 4;

            //Grid block_template
            // Size X,Y only 2 dimentional
            grid.size = GetReal_2D_Point(fileBytes, workingByte);
            workingByte += 4;

            //Grid block_template
            grid.precision = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Grid block_template
            grid.compressed = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Grid block_template
            grid.smallest = GetReal_1D_Point(fileBytes, workingByte);
            workingByte += 2;

            //Grid block_template
            grid.num_points = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Grid block_template
            grid.unused_1 = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Grid block_template
            grid.unused_2 = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            return grid;
        }


        /// <summary>
        /// This gets a big-endian 32 bit number and converts it to c#.
        /// This is an unsigned. Use GetInt32 for signed.
        /// </summary>
        /// <param name="fileBytes">File to read from.</param>
        /// <param name="startIndex">File reading start point.</param>
        /// <returns></returns>
        public static uint GetUint32(byte[] fileBytes, int startIndex)
        {
            // Copies the four bytes and reverses them, because BitConverter reads in the host's
            // byte order. On a little-endian host, bytes 00 00 01 02 become 02 01 00 00 and read
            // as 258. Buffer.BlockCopy throws ArgumentException if fewer than four bytes remain
            // from startIndex.
            var temp = new byte[4];
            Buffer.BlockCopy(fileBytes, startIndex, temp, 0, 4);
            Array.Reverse(temp);
            return BitConverter.ToUInt32(temp, 0);
        }

        /// <summary>
        /// This gets a big-endian 32 bit number and converts it to c#.
        /// This is a signed. Use GetUint32 for unigned.
        /// </summary>
        /// <param name="fileBytes">File to read from.</param>
        /// <param name="startIndex">File reading start point.</param>
        /// <returns></returns>
        public static int GetInt32(byte[] fileBytes, int startIndex)
        {
            // Signed variant of the same steps: bytes 80 00 00 00 read as -2147483648.
            var temp = new byte[4];
            Buffer.BlockCopy(fileBytes, startIndex, temp, 0, 4);
            Array.Reverse(temp);
            return BitConverter.ToInt32(temp, 0);
        }

        /// <summary>
        /// This gets a big-endian 16 bit number and converts it to c#.
        /// This is an unsigned. Use GetInt16 for signed.
        /// </summary>
        /// <param name="fileBytes">File to read from.</param>
        /// <param name="startIndex">File reading start point.</param>
        /// <returns></returns>
        public static UInt16 GetUint16(byte[] fileBytes, int startIndex)
        {
            var temp = new byte[2];
            Buffer.BlockCopy(fileBytes, startIndex, temp, 0, 2);
            Array.Reverse(temp);
            return BitConverter.ToUInt16(temp, 0);
        }

        /// <summary>
        /// This gets a big-endian 16 bit number and converts it to c#.
        /// This is a signed. Use GetUint16 for unsigned.
        /// </summary>
        /// <param name="fileBytes">File to read from.</param>
        /// <param name="startIndex">File reading start point.</param>
        /// <returns></returns>
        public static Int16 GetInt16(byte[] fileBytes, int startIndex)
        {
            // Same reversal for two bytes, read as signed, so FF FE gives -2 where GetUint16 would
            // give 65534.
            var temp = new byte[2];
            Buffer.BlockCopy(fileBytes, startIndex, temp, 0, 2);
            Array.Reverse(temp);
            return BitConverter.ToInt16(temp, 0);
        }


        /// <summary>
        /// Reads three consecutive signed 16-bit values as x, y and z, 6 bytes in all. startByte is
        /// a copy, so the increments here do not move the caller, which must add 6 itself.
        /// </summary>
        public static Real_3D_Point GetReal_3D_Point(Byte[] fileBytes, int startByte)
        {
            Real_3D_Point real_3d_Point = new Real_3D_Point
            {
                x = GetInt16(fileBytes, startByte)
            };
            startByte += 2;

            real_3d_Point.y = GetInt16(fileBytes, startByte);
            startByte += 2;

            real_3d_Point.z = GetInt16(fileBytes, startByte);

            return real_3d_Point;
        }

        /// <summary>
        /// Two signed 16-bit values, 4 bytes; callers advance by 4 themselves.
        /// </summary>
        public static Real_2D_Point GetReal_2D_Point(Byte[] fileBytes, int startByte)
        {
            Real_2D_Point real_2d_Point = new Real_2D_Point
            {
                x = GetInt16(fileBytes, startByte)
            };
            startByte += 2;

            real_2d_Point.y = GetInt16(fileBytes, startByte);
            startByte += 2;

            return real_2d_Point;
        }

        /// <summary>
        /// Reads a single signed 16-bit value into z only; callers advance by 2.
        /// </summary>
        public static Real_1D_Point GetReal_1D_Point(Byte[] fileBytes, int startByte)
        {
            Real_1D_Point real_1d_Point = new Real_1D_Point();

            real_1d_Point.z = GetInt16(fileBytes, startByte);
            startByte += 2;

            return real_1d_Point;
        }

        /// <summary>
        /// Follows next_line links from the first line string and adds each line's points as one
        /// inner list, in file order. The visited set starts with the first offset, so a link back
        /// to the first line is caught as well as any later repeat.
        /// </summary>
        private List<List<Real_3D_Point>> getLineStrings(Byte[] fileBytes, int startByte)
        {
            List<List<Real_3D_Point>> pointLists = new List<List<Real_3D_Point>>();
            List<Real_3D_Point> pointList;
            Line_Str lineStr = getLine_Str(fileBytes, startByte, out pointList);
            pointLists.Add(pointList);

            HashSet<int> visitedLines = new HashSet<int> { startByte };
            while (lineStr.next_line > 0)
            {
                if (!visitedLines.Add((int)lineStr.next_line))
                {
                    throw new InvalidDataException("Line list refers back to an earlier line. File is malformed.");
                }

                lineStr = getLine_Str(fileBytes, (int)lineStr.next_line, out pointList);
                pointLists.Add(pointList);
            }

            return pointLists;
        }

        /// <summary>
        /// Decodes the field block: thirteen 4-byte link offsets, a 32-byte name, then date, time,
        /// north, the benchmark point and further values, 132 bytes in all. A 0 in a link offset
        /// means that part is absent, which Read checks for benches, sections, hinges and both
        /// grids.
        /// </summary>
        private Field getField(Byte[] fileBytes, int startByte)
        {
            Field field = new Field();

            int workingByte = startByte;

            //Field block_template
            field.next_block = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_field = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_laser = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_interior = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_inc_border = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_exc_border = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_progress_interior = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_progress_inc_border = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_progress_exc_border = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_section = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_hinge = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_design = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_original = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            // The name is 32 bytes of UTF-8 padded with nulls, cut down by removeNullChars.
            field.name = removeNullChars(Encoding.UTF8.GetString(fileBytes, workingByte, 32));
            workingByte += 32;

            //Field block_template
            field.date = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.time = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Field block_template
            field.north = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.benchmark = GetReal_3D_Point(fileBytes, workingByte);
            // The benchmark point spans 6 bytes as three 16-bit values.
            workingByte += 6;

            //Field block_template
            field.x_slope = GetInt16(fileBytes, workingByte);
            workingByte += 2;

            //Field block_template
            field.y_slope = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Field block_template
            field.flags = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Field block_template
            field.first_bench = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.first_no_laser = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.bench_lat = GetInt32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.bench_long = GetInt32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.border_offset = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Field block_template
            field.bench_alt = GetInt32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            field.unused_1 = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            return field;
        }

        /// <summary>
        /// Reads one 52-byte bench record: two links, a 32-byte name, a 6-byte benchmark point and
        /// 6 unused bytes.
        /// </summary>
        private Bench getBench(Byte[] fileBytes, int startByte)
        {
            Bench bench = new Bench();

            int workingByte = startByte;

            //Field block_template
            bench.next_block = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Field block_template
            bench.next_bench = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //string block_template
            bench.name = removeNullChars(Encoding.UTF8.GetString(fileBytes, workingByte, 32));
            workingByte += 32;

            //Field block_template
            bench.benchmark = GetReal_3D_Point(fileBytes, workingByte);
            workingByte += 6;

            //Field block_template
            bench.unused_1 = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Field block_template
            bench.unused_2 = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            return bench;
        }

        /// <summary>
        /// Reads a 24-byte line header followed by size points of 6 bytes each. It returns the
        /// header and hands back the points through pointList.
        /// </summary>
        private Line_Str getLine_Str(Byte[] fileBytes, int startByte, out List<Real_3D_Point> pointList)
        {
            Line_Str line_Str = new Line_Str();

            int workingByte = startByte;

            //Line_Str block_template
            line_Str.next_block = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Line_Str block_template
            line_Str.next_line = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Line_Str block_template
            line_Str.next_portion = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Line_Str block_template
            line_Str.size = GetUint32(fileBytes, workingByte);
            workingByte += 4;

            //Line_Str block_template
            line_Str.compressed = GetUint16(fileBytes, workingByte);
            workingByte += 2;

            //Line_Str block_template
            line_Str.smallest = GetReal_3D_Point(fileBytes, workingByte);
            workingByte += 6;

            // The sum is taken in long so a very large size cannot overflow int. For example,
            // points that start at byte 1024 with size 10 need 1084 bytes, so a 1080-byte file
            // throws.
            if ((long)workingByte + 6L * line_Str.size > fileBytes.Length)
            {
                throw new ArgumentOutOfRangeException("size",
                    "Line point count exceeds the available data. File is incomplete.");
            }

            pointList = new List<Real_3D_Point>((int)line_Str.size);
            for (int i = 0; i < line_Str.size; i++)
            {
                pointList.Add(GetReal_3D_Point(fileBytes, workingByte));
                workingByte += 6;
            }

            return line_Str;
        }

        /// <summary>
        /// Trim first drops nulls at both ends, then Split keeps only the text before any inner
        /// null. AB followed by two nulls, CD and a null becomes AB, leading nulls are dropped
        /// before the cut, and an all-null name becomes an empty string.
        /// </summary>
        private string removeNullChars(string text)
        {
            text = text.Trim('\0');
            return text.Split('\0')[0];
        }

        /// <summary>
        /// Passes Rect.Empty so the full overload fits the raster envelope around the projected
        /// points.
        /// </summary>
        public static RasterStore CreateRasterStore(GridHelper gridHelper, string name, bool isCutFillLayer = false)
        {
            return CreateRasterStore(gridHelper, name, Rect.Empty, isCutFillLayer);
        }

        /// <summary>
        /// Turns one grid into a raster in UTM coordinates. First each non-null cell centre is
        /// placed in the field's local frame, offset from the master benchmark and turned by the
        /// field's north, to find the envelope. Then each raster cell centre is mapped back into
        /// that local frame and sampled with RasterMorphs.GetRasterValueClosestQuad. A grid whose
        /// cells all equal the raster's NullValue throws.
        /// </summary>
        public static RasterStore CreateRasterStore(GridHelper gridHelper, string name, Rect rect, bool isCutFillLayer = false)
        {
            Field field = gridHelper.Field;
            Grid grid = gridHelper.Grid;

            RasterStore ras = new RasterStore(RasterDataTypes.Single, name);

            bool isMetric = gridHelper.Field.IsMetric;

            double altCorrection = field.BenchmarkTotalAltitude;
            Point benchmark = field.MasterBench;
            // Grid coordinates are scaled by 0.25 for metric fields and by the feet-to-meters
            // multiplier otherwise, before any distance is computed.
            double labelUnitConversion = isMetric ? (1.0 / 4.0) : Units.FEET_TO_METERS_MULTIPLIER;
            double fieldWidth = (grid.size.x - grid.origin.x) * labelUnitConversion;
            double fieldHeight = (grid.size.y - grid.origin.y) * labelUnitConversion;
            // Spacing is the span from origin to size divided over ColumnCount minus 1 gaps.
            // Origin x 0 and size x 400 on a metric field give a span of 100, so 11 columns give
            // 10 between centres. Adding one spacing to each span below widens it by half a cell
            // on both sides, to 110.
            double colSpacing = fieldWidth / (gridHelper.ColumnCount - 1);
            double rowSpacing = fieldHeight / (gridHelper.RowCount - 1);

            /**
             * The origin point of the grid is not the center of the grid, but it
             * is the center of the bottom left quad making it up.
             **/
            fieldWidth += colSpacing;
            fieldHeight += rowSpacing;

            double origin_x = grid.origin.x * labelUnitConversion;
            double origin_y = grid.origin.y * labelUnitConversion;
            double northDegrees = field.NorthDegrees;

            // topleft is the benchmark shifted by the origin less half a cell, with no rotation,
            // and bottomright is a further shift by the widened spans. Their midpoint only picks
            // the UTM zone and hemisphere stored on the raster.
            Point topleft = SphericalCoordCalcs.VincentyOffsetPoint(
                benchmark, origin_x - 0.5 * colSpacing, origin_y - 0.5 * rowSpacing, 0);
            Point bottomright = SphericalCoordCalcs.VincentyOffsetPoint(
                topleft, fieldWidth, fieldHeight, 0);
            Point middle = new Point((topleft.X + bottomright.X) / 2.0, (topleft.Y + bottomright.Y) / 2.0);

            double unitWidth = colSpacing;
            int utmZone = ras.UTMZone = CoordsConvert.GetUtmZone(middle);
            string utmNs = ras.UTMNS = CoordsConvert.GetUtmNS(middle);
            // heightOffset is 0 for cut/fill layers and the field's BenchmarkTotalAltitude
            // otherwise; unitConversion is 1 for metric fields. DoubleGrid receives both, along
            // with the raster's NullValue.
            double heightOffset = isCutFillLayer ? 0.0 : altCorrection;
            double unitConversion = isMetric ? 1.0 : Units.FEET_TO_METERS_MULTIPLIER;
            double[,] convDoubleGrid = gridHelper.DoubleGrid(heightOffset, unitConversion, ras.NullValue);

            PointsStore points = new PointsStore();

            bool noCoordsWithElevation = true;
            // convDoubleGrid is indexed by column and then row, with row 0 placed at the top, so
            // offsetY counts down from origin_y plus fieldHeight. Each cell's local offset is
            // projected from the benchmark with the north rotation and converted to UTM in the
            // zone chosen above.
            for (int y = 0; y < convDoubleGrid.GetLength(1); y++)
            {
                for (int x = 0; x < convDoubleGrid.GetLength(0); x++)
                {
                    double height = convDoubleGrid[x, y];

                    if (height == ras.NullValue)
                    {
                        continue;
                    }

                    double offsetX = origin_x + (x * colSpacing);
                    double offsetY = origin_y + fieldHeight - (y * rowSpacing);

                    noCoordsWithElevation = false;

                    Point latlon = SphericalCoordCalcs.VincentyOffsetPoint(
                        benchmark, offsetX, offsetY, northDegrees);
                    latlon = CoordsConvert.ConvertLlToUtm(latlon, utmZone, "");
                    points.AddPoint(new XYZPoint(latlon.X, latlon.Y, convDoubleGrid[x, y]));
                }
            }

            // Set only when every cell equals NullValue, since any other cell clears the flag.
            if (noCoordsWithElevation)
            {
                throw new Exception("The given field contains no elevation data.");
            }

            // Without a given rect, the envelope is snapped outward to multiples of the cell
            // width. With width 10, points from X 500123.4 to 500987.1 give X 500120 and width
            // 870.
            if (rect == Rect.Empty)
            {
                rect = new Rect();
                rect.X = Math.Floor(points.XStats.Minimum / unitWidth) * unitWidth;
                rect.Y = Math.Floor(points.YStats.Minimum / unitWidth) * unitWidth;
                rect.Width = (Math.Ceiling(points.XStats.Maximum / unitWidth) * unitWidth) - rect.X;
                rect.Height = (Math.Ceiling(points.YStats.Maximum / unitWidth) * unitWidth) - rect.Y;
            }

            ras.Envelope = rect;
           
            // The fieldGridRect needs to contain one more point padding on each side to be
            // able to find a nearest neighbor for edge points.
            Rect fieldGridRect = new Rect(
                origin_x - 0.5 * colSpacing, origin_y - 0.5 * rowSpacing,
                fieldWidth, fieldHeight);

            // Raster cells are square, with the column spacing as their side on both axes.
            // Convert.ToInt32 rounds to the nearest integer, so 870 divided by 10 gives 87
            // columns.
            int rowCount = Convert.ToInt32(ras.Envelope.Height / unitWidth);
            int columnCount = Convert.ToInt32(ras.Envelope.Width / unitWidth);
            // Every raster cell starts as NullValue before resampling.
            double[,] resampledGrid = GridHelpers.InitializeGridWithValue(columnCount, rowCount, ras.NullValue);

            for (int y = 0; y < rowCount; y++)
            {
                for (int x = 0; x < columnCount; x++)
                {
                    // Need to get the corresponding x,y decimal value on the original grid.
                    double pointOnRasterGridX = (ras.Envelope.X + (x + 0.5) * unitWidth);
                    // Y counts down from the envelope's top, so row 0 has the largest UTM Y.
                    double pointOnRasterGridY = ras.Envelope.Y + ras.Envelope.Height - (y + 0.5) * unitWidth;
                    Point pointOnRasterGrid = new Point(pointOnRasterGridX, pointOnRasterGridY);

                    Point pointOnOriginalGrid = CoordsConvert.ConvertUtmToLl(pointOnRasterGrid, utmZone, utmNs);

                    // Correct for the relative direction here as we only need to shift this if there's any coordinate distance off.
                    Point pointOnOriginalGridCorrected = new Point(pointOnOriginalGrid.X, benchmark.Y);
                    // The distance from the benchmark is split into a leg along X, with Y held at
                    // the benchmark's Y, and a leg along Y. Vincenty distances carry no sign, so
                    // each leg takes its sign from the side of the benchmark the point lies on.
                    double distanceOnX = SphericalCoordCalcs.VincentyDistance(benchmark, pointOnOriginalGridCorrected);
                    double distanceOnY = SphericalCoordCalcs.VincentyDistance(pointOnOriginalGridCorrected, pointOnOriginalGrid);

                    if (pointOnOriginalGrid.X < benchmark.X)
                    {
                        distanceOnX = -distanceOnX;
                    }

                    if (pointOnOriginalGrid.Y < benchmark.Y)
                    {
                        distanceOnY = -distanceOnY;
                    }

                    // Then if necessary the direct coordinates nearest the original grid need to be corrected for north
                    // since the original grid is aligned to true north while this coordinate system is not.
                    Point pointsOnOriginalGridCorrectedForTrueNorth =
                        UnitConversions.RotatePointAroundOrigin(-northDegrees,
                        new Point(distanceOnX, distanceOnY));
                    
                    // Then refine the extrapolation values once we have that corrections in our grid.
                    resampledGrid[x, y] = RasterMorphs.GetRasterValueClosestQuad(
                            convDoubleGrid,
                            fieldGridRect, ras.NullValue, 
                            pointsOnOriginalGridCorrectedForTrueNorth.X,
                            pointsOnOriginalGridCorrectedForTrueNorth.Y,
                            false);
                }
            }

            // UTMZone, UTMNS and Envelope were set above, so the returned store carries its own
            // georeference together with the resampled values.
            ras.SetGrid(resampledGrid);

            return ras;
        }
    }
}
