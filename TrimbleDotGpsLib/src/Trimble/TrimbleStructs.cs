/*
 * Plain data classes that mirror the records of the .gps card image: the card header, field,
 * benchmark, grid, line and section records, plus small integer point types. Values are kept as
 * fixed-point integers: horizontal offsets in quarter metres, metric heights in 1/400 m, latitude
 * and longitude in milliarcseconds, and the north angle in ten-millionths of a degree. A few
 * computed properties turn these back into doubles for reading. The Bench constructor does the
 * only geodetic work here, turning a UTM benchmark into a rotated offset from the master bench;
 * the next_* and first_* link fields are plain storage that these classes never fill in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using System.Windows;

namespace TrimbleDotGpsLib.Trimble
{
    /// <summary>
    /// One benchmark record. Its position is stored as an offset from the master bench rather than
    /// as coordinates, so it only makes sense alongside the Field whose bench_lat, bench_long and
    /// bench_alt hold that master bench.
    /// </summary>
    public class Bench
    {
        public const Int32 BENCH_NAME_LENGTH = 32;

        /// <summary>
        /// The parameterless constructor leaves every member at its default: name and benchmark are
        /// null, and the link and unused fields are zero.
        /// </summary>
        public Bench()
        {
        }

        /// <summary>
        /// Sets the benchmark using the XYZPoint offset of where it exists in UTM, and the grid-resetting master bench
        /// </summary>
        /// <param name="details"></param>
        /// <param name="masterBenchLL"></param>
        /// <param name="rowDirectionDegrees"></param>
        /// <param name="utmZoneNs"></param>
        public Bench(XYZPoint details, XYZPoint masterBenchLL, double rowDirectionDegrees, string utmZoneNs)
        {
            // Gives the bench's offset from the master bench in quarter metres, rotated into grid
            // axes, with height in 1/400 m.
            var currentBenchLL = CoordsConvert.ConvertUtmToLl(details.ToPoint(), utmZoneNs);
            // This helper point has the benchmark's longitude and the master bench's latitude. It
            // splits the offset into an east-west leg along the bench latitude and a north-south
            // leg along the benchmark's meridian.
            Point XxPll = new Point(currentBenchLL.X, masterBenchLL.Y);
            // Both Vincenty distances are measured on the ellipsoid in metres. masterBenchLL is
            // read as X = longitude and Y = latitude, matching ConvertUtmToLl's output.
            var xDistance = SphericalCoordCalcs.VincentyDistance(masterBenchLL.ToPoint(), XxPll);
            var yDistance = SphericalCoordCalcs.VincentyDistance(XxPll, currentBenchLL);
            // Vincenty distances are unsigned, so west and south offsets are negated here.
            if (currentBenchLL.X < masterBenchLL.X)
            {
                xDistance = -xDistance;
            }
            if (currentBenchLL.Y < masterBenchLL.Y) 
            {
                yDistance = -yDistance;
            }
            // Rotating by the negative row direction expresses the offset in grid axes, the same
            // way FindEnclosingEnvelope and GetDotGpsGridFromUtmGrid do, so benches line up with
            // the grid cells.
            Point rotatedOffset = UnitConversions.RotatePointAroundOrigin(rowDirectionDegrees * -1, new Point(xDistance, yDistance));

            benchmark = new Real_3D_Point();
            // Casts truncate toward zero and wrap beyond Int16 range: about ±8191 m across or
            // ±81.9 m in height.
            benchmark.x = (Int16)(rotatedOffset.X * 4);
            benchmark.y = (Int16)(rotatedOffset.Y * 4);
            // The height difference is stored in 1/400 m: a bench 1.5 m above the master bench
            // gives 600, and one 0.3 m below gives -120.
            benchmark.z = (Int16)(100 * 4 * (details.Z - masterBenchLL.Z));
            // The as-cast gives null for a tag of any non-string type, so such tags leave the name
            // unset.
            string s = details.Tag as string;
            // Only a non-blank string tag sets the name; otherwise it stays null.
            if(s != null && !String.IsNullOrWhiteSpace(s))
            {
                name = s;
            }
        }

        /// <summary>
        /// Neither constructor sets these links, so they stay zero until whatever lays out the card
        /// assigns them.
        /// </summary>
        public UInt32 next_block { get; set; }
        public UInt32 next_bench { get; set; }

        public String name { get; set; }

        public Real_3D_Point benchmark { get; set; }

        public UInt16 unused_1 { get; set; }
        public UInt32 unused_2 { get; set; }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(">> Bench");
            sb.AppendLine("next_block: " + next_block.ToString());
            sb.AppendLine("first_field: " + next_bench.ToString());
            sb.AppendLine("name: " + name);
            sb.AppendLine("benchmark: " + benchmark.ToString());
            sb.AppendLine("unused_1: " + unused_1.ToString());
            sb.AppendLine("unused_2: " + unused_2.ToString());
            return sb.ToString();
        }
    }

    /// <summary>
    /// Header record of the card image. SaveDotGpsFile fills in name, date and time, and this
    /// constructor fixes the id.
    /// </summary>
    public class Card
    {
        public UInt32 next_block { get; set; }
        public UInt32 first_field { get; set; }
        /// <summary>
        /// first_free, checksum and anti_checksum are not computed by this class. A new Card holds
        /// zero in each until the storage code sets them.
        /// </summary>
        public UInt32 first_free { get; set; }
        public UInt32 id { get; set; }
        public UInt16 version { get; set; }
        public UInt16 revision { get; set; }
        public String name { get; set; }
        public UInt32 date { get; set; }
        public UInt16 time { get; set; }
        public UInt16 flag { get; set; }
        public UInt32 checksum { get; set; }
        public UInt32 anti_checksum { get; set; }
        public UInt32 first_time { get; set; }
        public UInt32 unused_1 { get; set; }
        public UInt32 unused_2 { get; set; }

        /// <summary>
        /// Every card created in code gets this fixed id in its header.
        /// </summary>
        const UInt32 ID_CARD = 1397771344;

        public Card()
        {
            this.id = ID_CARD;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(">> Card");
            sb.AppendLine("next_block: " + next_block.ToString());
            sb.AppendLine("first_field: " + first_field.ToString());
            sb.AppendLine("first_free: " + first_free.ToString());
            sb.AppendLine("id: " + id.ToString());
            sb.AppendLine("version: " + version.ToString());
            sb.AppendLine("revision: " + revision.ToString());
            sb.AppendLine("name: " + name);
            sb.AppendLine("date: " + date.ToString());
            sb.AppendLine("time: " + time.ToString());
            sb.AppendLine("flag: " + flag.ToString());
            sb.AppendLine("checksum: " + checksum.ToString());
            sb.AppendLine("anti_checksum: " + anti_checksum.ToString());
            sb.AppendLine("first_time: " + first_time.ToString());
            sb.AppendLine("unused_1: " + unused_1.ToString());
            sb.AppendLine("unused_2: " + unused_2.ToString());
            return sb.ToString();
        }
    }

    /// <summary>
    /// One field record. It carries the master bench as absolute lat/long and altitude, the north
    /// angle, the flag bits, and link fields pointing to the field's benches, sections and grids.
    /// </summary>
    public class Field
    {
        public UInt32 next_block { get; set; }
        public UInt32 first_field { get; set; }
        public UInt32 next_field { get; set; }
        public UInt32 first_laser { get; set; }
        public UInt32 first_interior { get; set; }
        public UInt32 first_inc_border { get; set; }
        public UInt32 first_exc_border { get; set; }
        public UInt32 first_progress_interior { get; set; }
        public UInt32 first_progress_inc_border { get; set; }
        public UInt32 first_progress_exc_border { get; set; }
        public UInt32 first_section { get; set; }
        public UInt32 first_hinge { get; set; }
        public UInt32 first_design { get; set; }
        public UInt32 first_original { get; set; }
        public String name { get; set; }
        public UInt32 date { get; set; }
        public UInt16 time { get; set; }
        /// <summary>
        /// The north angle in ten-millionths of a degree, read back by NorthDegrees. A stored value
        /// of 900,000,000 reads as 90°.
        /// </summary>
        public UInt32 north { get; set; }

        public Real_3D_Point benchmark { get; set; }

        public Int16 x_slope { get; set; }
        public UInt16 y_slope { get; set; }
        public UInt16 flags { get; set; }
        public UInt32 first_bench { get; set; }
        public UInt32 first_no_laser { get; set; }
        /// <summary>
        /// Latitude in milliarcseconds. It is signed, so southern latitudes are negative.
        /// </summary>
        public Int32 bench_lat { get; set; }
        public Int32 bench_long { get; set; }
        public UInt16 border_offset { get; set; }
        public Int32 bench_alt { get; set; }
        public double BenchAltMeters
        {
            get
            {
                // Stored in millimetres here, so 12.3456 m becomes 12346.
                return (bench_alt / 1000.0);
            }

            set
            {
                // SaveDotGpsFile sets this after bench_alt in its initializer, so the millimetre
                // value is the one kept.
                bench_alt = (Int32)Math.Round(value * 1000.0, 0, MidpointRounding.AwayFromZero);
            }
        }
        /// <summary>
        /// The master bench altitude plus the benchmark point's own height offset. With
        /// BenchAltMeters at 120.5 and a metric benchmark.z of 400, this gives 121.5. It requires
        /// benchmark to be non-null.
        /// </summary>
        public double BenchmarkTotalAltitude
        {
            get
            {
                return BenchAltMeters + benchmark.AltitudeDeltaMeters(IsMetric);
            }
        }

        public UInt32 unused_1 { get; set; }

        // flags
        //
        public bool IsMetric { get { return !getBit(flags, 3); } } // Default is Metric
        /// <summary>
        /// Bit 3 clear means metric, so flags = 6 gives metric, north angle and lat/long.
        /// </summary>
        public bool NorthAngle { get { return getBit(flags, 2); } }
        /// <summary>
        /// Bit 1 and bit 0 are read from the same flags word. With flags = 6 (binary 110), LatLong
        /// is true and LaserSlopes is false.
        /// </summary>
        public bool LatLong { get { return getBit(flags, 1); } }
        public bool LaserSlopes { get { return getBit(flags, 0); } }

        /// <summary>
        /// Tests a single bit, counted from the least significant bit. An offset of 2 masks with 4.
        /// </summary>
        private bool getBit(UInt16 bits, Int32 offset)
        {
            return ((bits & (1 << offset)) != 0);
        }

        public Point MasterBench
        {
            get
            {
                // Reverses the milliarcsecond encoding and returns X = longitude and Y = latitude.
                // A bench_long of -349,200,000 becomes -97.0°.
                return new Point((double)this.bench_long / 3600000.0, (double)this.bench_lat / 3600000.0);
            }
        }

        public double NorthDegrees
        {
            get
            {
                return (double)this.north / 10000000.0;
            }
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(">> Field");
            sb.AppendLine("next_block: " + next_block.ToString());
            sb.AppendLine("first_field: " + next_field.ToString());
            sb.AppendLine("first_laser: " + first_laser.ToString());
            sb.AppendLine("first_interior: " + first_interior.ToString());
            sb.AppendLine("first_inc_border: " + first_inc_border.ToString());
            sb.AppendLine("first_exc_border: " + first_exc_border.ToString());
            sb.AppendLine("first_progress_interior: " + first_progress_interior.ToString());
            sb.AppendLine("first_progress_inc_border: " + first_progress_inc_border.ToString());
            sb.AppendLine("first_progress_exc_border: " + first_progress_exc_border.ToString());
            sb.AppendLine("first_section: " + first_section.ToString());
            sb.AppendLine("first_hinge: " + first_hinge.ToString());
            sb.AppendLine("first_design: " + first_design.ToString());
            sb.AppendLine("first_original: " + first_original.ToString());
            sb.AppendLine("name: " + name);
            sb.AppendLine("date: " + date.ToString());
            sb.AppendLine("time: " + time.ToString());
            sb.AppendLine("north: " + north.ToString());
            sb.AppendLine("benchmark: " + benchmark.ToString());
            sb.AppendLine("x_slope: " + x_slope.ToString());
            sb.AppendLine("y_slope: " + y_slope.ToString());
            sb.AppendLine("flags: " + flags.ToString());
            sb.AppendLine("first_bench: " + first_bench.ToString());
            sb.AppendLine("first_no_laser: " + first_no_laser.ToString());
            sb.AppendLine("bench_lat: " + bench_lat.ToString());
            sb.AppendLine("bench_long: " + bench_long.ToString());
            sb.AppendLine("border_offset: " + border_offset.ToString());
            sb.AppendLine("bench_alt: " + bench_alt.ToString());
            sb.AppendLine("unused_1: " + unused_1.ToString());
            return sb.ToString();
        }
    }

    /// <summary>
    /// Header of one grid block. The cell values, two bytes each, follow this header in the block,
    /// which is why getSize adds num_points × 2.
    /// </summary>
    public class Grid
    {
        /// <summary>
        /// The number of bytes the grid header takes in the block, used only by getSize.
        /// </summary>
        const UInt32 GRID_STRUCTURE_SIZE = 48;

        public UInt32 next_block { get; set; }
        /// <summary>
        /// These link fields are plain storage here. GetDotGpsGridFromUtmGrid leaves them at zero.
        /// </summary>
        public UInt32 next_grid { get; set; }
        public UInt32 next_portion_left { get; set; }
        public UInt32 next_portion_right { get; set; }
        public UInt32 next_portion_up { get; set; }
        public UInt32 next_portion_down { get; set; }

        // sw corner of grid
        public Real_2D_Point origin { get; set; }

        // ne corner of grid
        public Real_2D_Point size { get; set; }

        // precision of 4 = 1/4 metre
        public UInt16 precision { get; set; }

        // 0 = not, 1 = compressed
        public UInt16 compressed { get; set; }

        // minimum z of the grid
        public Real_1D_Point smallest { get; set; }

        /// <summary>
        /// Set to columns × rows by GetDotGpsGridFromUtmGrid. It is also used to check that the
        /// design and original grids match.
        /// </summary>
        public UInt32 num_points { get; set; }

        public UInt16 unused_1 { get; set; }
        public UInt32 unused_2 { get; set; }

        public UInt32 getSize()
        {
            // A block is the 48-byte header plus two bytes per cell; the size check before writing
            // uses this.
            return (GRID_STRUCTURE_SIZE + (num_points * 2));
        }

        /// <summary>
        /// This uses integer division, so any leftover below one precision step is dropped. A
        /// precision of zero would throw DivideByZeroException.
        /// </summary>
        public Int32 ColumnCount
        {
            get
            {
                // Inverse of the size calculation: (size − origin) / precision + 1. E.g. origin 0,
                // size 400, precision 8 gives 51 columns.
                return (size.x - origin.x) / precision + 1;
            }
        }

        /// <summary>
        /// The same inverse as ColumnCount, applied to the y axis. With origin.y -40, size.y 360
        /// and precision 8, it gives 51 rows.
        /// </summary>
        public Int32 RowCount
        {
            get
            {
                return (size.y - origin.y) / precision + 1;
            }
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(">> Grid");
            sb.AppendLine("next_block: " + next_block.ToString());
            sb.AppendLine("next_grid: " + next_grid.ToString());
            sb.AppendLine("next_portion_left: " + next_portion_left.ToString());
            sb.AppendLine("next_portion_right: " + next_portion_right.ToString());
            sb.AppendLine("next_portion_up: " + next_portion_up.ToString());
            sb.AppendLine("next_portion_down: " + next_portion_down.ToString());
            sb.AppendLine("origin: " + origin.ToString());
            sb.AppendLine("size: " + size.ToString());
            sb.AppendLine("precision: " + precision.ToString());
            sb.AppendLine("compressed: " + compressed.ToString());
            sb.AppendLine("smallest: " + smallest.ToString());
            sb.AppendLine("num_points: " + num_points.ToString());
            sb.AppendLine("unused_1: " + unused_1.ToString());
            sb.AppendLine("unused_2: " + unused_2.ToString());
            return sb.ToString();
        }
    }

    public class Line_Str
    {
        public UInt32 next_block { get; set; }
        public UInt32 next_line { get; set; }
        public UInt32 next_portion { get; set; }
        public UInt32 size { get; set; }
        public UInt16 compressed { get; set; }
        public Real_3D_Point smallest { get; set; }
    }

    /// <summary>
    /// A single height value. Grids store this with z set to zero.
    /// </summary>
    public class Real_1D_Point
    {
        public Int16 z;

        public override String ToString()
        {
            return "z: " + z.ToString();
        }
    }

    /// <summary>
    /// A horizontal position in quarter-metre units. Grid origin and size use it, so each axis
    /// spans about ±8191 m.
    /// </summary>
    public class Real_2D_Point
    {
        public Int16 x;
        public Int16 y;

        public override String ToString()
        {
            return "x: " + x.ToString() + " y: " + y.ToString();
        }
    }

    /// <summary>
    /// Offsets from the master bench: x and y in quarter metres, z in the height units chosen by
    /// the field's metric flag.
    /// </summary>
    public class Real_3D_Point
    {
        public Int16 x;
        public Int16 y;
        public Int16 z;

        /// <summary>
        /// Height offset in metres: metric files store 1/400 m, others 1/100 ft.
        /// </summary>
        public double AltitudeDeltaMeters(bool isMetric)
        {
            // In metric files 400 means 1.0 m. Otherwise the value is hundredths of a foot, so 100
            // means 1 ft, converted to metres by the shared multiplier.
            return isMetric ? z * 0.0025 : z * 0.01 * Units.FEET_TO_METERS_MULTIPLIER;
        }

        public override String ToString()
        {
            return "x: " + x.ToString() + " y: " + y.ToString() + " z: " + z.ToString();
        }
    }

    /// <summary>
    /// One section line as an ordered list of points. getSectionFromSectionLine fills each point as
    /// an unrotated quarter-metre offset from the bench, with z left at zero.
    /// </summary>
    public class Section
    {
        public List<Real_3D_Point> points { get; set; }
    }
}
