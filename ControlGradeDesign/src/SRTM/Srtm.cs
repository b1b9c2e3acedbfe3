/*
 * Reads SRTM elevation tiles and turns them into grids or point lists. A header is taken from a
 * .hdr file next to the tile when one exists, and otherwise it is built from the tile name and
 * file size. LoadPointsAsLatLonGrid decodes the tile's 16-bit big-endian samples into an x-by-y
 * int grid. LoadPointsInLatLon turns that grid into longitude/latitude points using the header's
 * origin and cell size. LoadPointsInUtm projects those points to UTM. The header classes set the
 * fixed layout of each tile kind, and the Validate methods check a tile's size and name pattern
 * and throw when a check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using MapLib;

namespace SRTM
{
    /// <summary>
    /// Class to assist in handling SRTM DEMs, both SRTM3 and SRTM30.
    /// Useful documentation here: http://www.dgterritory.nsw.gov.au/resources/Topography/docs/strm_tech_manual
    /// </summary>
    public class SrtmHelpers
    {


        /// <summary>
        /// Evoke to have SRTM dataset parsed into a single array integers with values in metres su added.
        /// </summary>
        /// <param name="filename">SRTM data note. Should be an SRTM3 or SRTM30 tile to work properly.</param>
        /// <param name="header">Returns the header of the SRTM DEM. Use this for georeferencing.</param>
        /// <returns></returns>
        public static int[,] LoadPointsAsLatLonGrid(string filename, out SrtmDemHeader header, ProgressChangedEventHandler progressCallback = null)
        {
            // header stays null when the file is missing, and the method then returns null.
            header = null;
            if (progressCallback != null) progressCallback?.Report(0,"Reading from file");
            if (File.Exists(filename))
            {

                // Throws if no header can be found from the .hdr file or from the name and size.
                header = GetSrtmDemHeader(filename);
                //parse file
                int maxPointsCount = header.NCOLS * header.NROWS;
                // Points per one percent of progress. For an SRTM3 tile this is 1201*1201/100 =
                // 14424.
                var adjustedByte = maxPointsCount / 100;
                int percentProgress = 0;
                //Create grid, to catch all the little errors
                int[,] bilPoints = GridHelpers.InitializeGridWithValue<int>(header.NCOLS, header.NROWS, int.MaxValue);
                // The whole tile is read into memory, two bytes per sample, and read in row-major
                // order.
                byte[] bytes = CommonLib.HelperCode.IO.FileIoHelpers.ReadFileBytes(filename);
                byte[] tmpByte = new byte[2];
                for (int j = 0; j < maxPointsCount; j++)
                {
                    //Because value is signed integer, we need to reverse the data we are taking in, because it is in big endian
                    Buffer.BlockCopy(bytes, j * 2, tmpByte, 0, 2);
                    // BitConverter uses the machine's byte order, so the two big-endian bytes are
                    // swapped before conversion.
                    Array.Reverse(tmpByte);
                    Int16 val = BitConverter.ToInt16(tmpByte, 0);
                    // The short value is compared with the header's double NODATA, for example
                    // -32768 for SRTM1 and SRTM3 tiles.
                    if (val != header.NODATA)
                    {
                        //Grid order is x then y
                        int xx = j % header.NCOLS;
                        // Sample j lands at column j % NCOLS and row j / NCOLS. With NCOLS 1201,
                        // sample 1202 goes to [1, 1].
                        int yy = j / header.NCOLS;
                        bilPoints[xx, yy] = val;
                    }
                    //Update progress
                    if (progressCallback != null)
                    {
                        // Progress is reported only when the whole percent rises, so there are
                        // about 100 reports per tile no matter how large it is.
                        int newProgress = j / adjustedByte;
                        if (newProgress > percentProgress)
                        {
                            if (progressCallback != null) progressCallback?.Report(newProgress, "Reading " + System.IO.Path.GetFileName(filename));
                            percentProgress = newProgress;
                        }

                    }
                }
                if (progressCallback != null) progressCallback?.Report(100,"Reading complete");
                return bilPoints;
            }
            else
            {
                // A missing file gives null, not an exception.
                return null;
            }
        }


        /// <summary>
        /// Does subroutines, align in a List<Point3d>, with lat and lons to appropriate position so all in lat lon format.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static List<XYZPoint> LoadPointsInLatLon(string filename, out SrtmDemHeader header)
        {
            // Uses the grid's sentinel for missing samples and passes no progress callback.
            int[,] rawBilPoints = LoadPointsAsLatLonGrid(filename, out header);

            if (rawBilPoints != null)
            {
                // Capacity is the full tile, which is an upper bound because no-data cells are
                // dropped.
                List<XYZPoint> xyzResults = new List<XYZPoint>(header.NCOLS * header.NROWS);
                // The first index is the column (x) and the second is the row (y), matching the
                // layout that LoadPointsAsLatLonGrid fills.
                for (int j = 0; j < rawBilPoints.GetLength(0); j++)
                {
                    for (int i = 0; i < rawBilPoints.GetLength(1); i++)
                    {
                        //No data
                        if (rawBilPoints[j, i] != int.MaxValue)
                        {
                            // X grows east from ULXMAP and Y falls south from ULYMAP. For an SRTM3
                            // tile with ULYMAP 46, row 1200 gives 46 - 1200*(1/1200) = 45.
                            Point llPoint = new Point((header.ULXMAP + (header.XDIM * j)), (header.ULYMAP - (header.YDIM * i)));
                            XYZPoint tmpPoint = new XYZPoint(llPoint.X,llPoint.Y,rawBilPoints[j, i]);
                            xyzResults.Add(tmpPoint);
                        }
                    }
                }
                return xyzResults;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the SRTM points and converts them from lat lon into UTM coordinates.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNs"></param>
        /// <returns></returns>
        public static PointsStore LoadPointsInUtm(string filename, int utmZone = -1, string utmNs = "")
        {

            // header comes from the same lookup as LoadPointsAsLatLonGrid and is null when the
            // file is missing.
            List<XYZPoint> xyzResults = LoadPointsInLatLon(filename, out SrtmDemHeader header);

            PointsStore output = null;
            if (xyzResults != null)
            {
                // A zone of zero or less means "derive it": the zone is taken from the centre of
                // the tile's extent.
                if (utmZone <= 0)
                {
                    //try to determine the zone for the center of the data
                    var intermediateCalculation = xyzResults.Select(p => p.X).ToList();
                    DataStatistics ds = new DataStatistics(intermediateCalculation);
                    // The centre is half of the (count - 1) cell steps from the upper-left corner.
                    // For an SRTM3 tile with origin (6, 46), the centre is (6.5, 45.5).
                    Point centralCoordinate = new Point(header.ULXMAP + ((header.XDIM * (header.NCOLS - 1)) / 2), header.ULYMAP - ((header.YDIM * (header.NROWS - 1)) / 2));
                    utmZone = CoordsConvert.GetUtmZone(centralCoordinate);
                    utmNs = centralCoordinate.Y < 0 ? "S" : "N";
                }
                List<XYZPoint> xyzUtmResults = new List<XYZPoint>(xyzResults.Count);
                // A single converter is fixed to one zone, so every point is projected into that
                // zone even if the tile spans a zone boundary.
                CoordsConvert cc = new CoordsConvert { UTMZone = utmZone };
                double outX = 0;
                double outY = 0;
                string utmNS = "";
                foreach (XYZPoint point in xyzResults)
                {
                    // Latitude (Y) is passed before longitude (X), and the outputs come back as
                    // northing then easting. Z is copied through unchanged.
                    cc.ILatLon2UTM(point.Y, point.X, ref outY, ref outX, ref utmNS);
                    XYZPoint tmpPoint = new XYZPoint(outX, outY, point.Z);
                    xyzUtmResults.Add(tmpPoint);
                }

                // Returns null when the tile file was missing.
                output = new PointsStore { Points = xyzUtmResults };
            }

            return output;
        }

        public static Srtm30DemHeader GetSrtm30DemHeader(string filename)
        {
            // Tries the .hdr file that sits beside the tile, with the same base name, and then
            // falls back to the tile's name and size.
            Srtm30DemHeader outHeader = null;
            //read from appropriate place:
            outHeader = readHeaderFromFile(Path.ChangeExtension(filename, ".hdr"));
            // The cast needs the filename lookup to produce an Srtm30DemHeader, which happens for
            // .DEM names or tiles of the SRTM30 size.
            if (outHeader == null) outHeader = (Srtm30DemHeader)readHeaderFromFilename(filename);
            //Should now have a header, if not, throw exception
            if (outHeader == null)
            {
                throw new System.Exception("Could not determine header information for this SRTM30 file!");
            }
            return outHeader;
        }

        /// <summary>
        /// Returns null only when the .hdr file is absent. A file that exists but cannot be read is
        /// logged and rethrown with its message.
        /// </summary>
        private static Srtm30DemHeader readHeaderFromFile(string filename)
        {
            if (File.Exists(filename))
            {
                try
                {
                    Srtm30DemHeader outHeader = new Srtm30DemHeader();
                    // Blank lines are dropped, and any line-ending style is accepted.
                    string[] lines = File.ReadAllText(filename).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        //Split on spaces/
                        string[] splitLine = line.Split(new[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries);
                        //Should have two items, otherwise part of unknown*.hdr
                        if (splitLine.Length == 2)
                        {
                            //Go through
                            switch (splitLine[0].ToUpperInvariant())
                            {
                                // Keys are matched without regard to case. Lines that do not split
                                // into exactly two tokens, and unknown keys, are ignored, and keys
                                // that are not present keep the Srtm30DemHeader defaults.
                                case "BYTEORDER":
                                    outHeader.BYTEORDER = splitLine[1];
                                    break;
                                case "LAYOUT":
                                    outHeader.LAYOUT = splitLine[1];
                                    break;
                                case "NROWS":
                                    outHeader.NROWS = Convert.ToInt32(splitLine[1]);
                                    break;
                                case "NCOLS":
                                    outHeader.NCOLS = Convert.ToInt32(splitLine[1]);
                                    break;
                                case "NBANDS":
                                    outHeader.NBANDS = Convert.ToInt32(splitLine[1]);
                                    break;
                                case "NBITS":
                                    outHeader.NBITS = Convert.ToInt32(splitLine[1]);
                                    break;
                                case "BANDROWBYTES":
                                    outHeader.BANDROWBYTES = Convert.ToInt32(splitLine[1]);
                                    break;
                                case "TOTALROWBYTES":
                                    outHeader.TOTALROWBYTES = Convert.ToInt32(splitLine[1]);
                                    break;
                                case "BANDGAPBYTES":
                                    outHeader.BANDGAPBYTES = Convert.ToInt32(splitLine[1]);
                                    break;
                                case "NODATA":
                                    // Floating-point fields are parsed with the invariant culture,
                                    // so a '.' decimal separator works under any locale.
                                    outHeader.NODATA = Convert.ToDouble(splitLine[1], CultureInfo.InvariantCulture);
                                    break;
                                case "ULXMAP":
                                    outHeader.ULXMAP = Convert.ToDouble(splitLine[1], CultureInfo.InvariantCulture);
                                    break;
                                case "ULYMAP":
                                    outHeader.ULYMAP = Convert.ToDouble(splitLine[1], CultureInfo.InvariantCulture);
                                    break;
                                case "XDIM":
                                    outHeader.XDIM = Convert.ToDouble(splitLine[1], CultureInfo.InvariantCulture);
                                    break;
                                case "YDIM":
                                    outHeader.YDIM = Convert.ToDouble(splitLine[1], CultureInfo.InvariantCulture);
                                    break;
                                default:
                                    break;
                            }
                        }

                    }
                    return outHeader;
                }
                catch (System.Exception messageException)
                {
                    // The exception is recorded before it is wrapped, so telemetry keeps the
                    // original exception and stack trace.
                    CommonLib.Telemetry.TrackException(messageException);
                    throw new System.Exception("Problem reading SRTM30 header file." + Environment.NewLine + messageException.Message);
                }
            }
            else return null;
        }


        /// <summary>
        /// Returns the SRTM DEM header
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static SrtmDemHeader GetSrtmDemHeader(string filename)
        {
            SrtmDemHeader outHeader = null;
            //read from appropriate place:
            outHeader = readHeaderFromFile(Path.ChangeExtension(filename, ".hdr"));
            // The filename route throws when it meets an .hgt tile of an unknown size, and it
            // returns null when the name does not match the expected pattern.
            if (outHeader == null) outHeader = readHeaderFromFilename(filename);
            //Should now have a header, if not, throw exception
            if (outHeader == null)
            {
                throw new System.Exception("Could not determine header information for this SRTM30 file!");
            }
            return outHeader;
        }

        private static SrtmDemHeader readHeaderFromFilename(string filename)
        {
            // The extension is compared in upper case, so .dem and .DEM select the same branch.
            if (Path.GetExtension(filename).ToUpperInvariant() == ".DEM")
            {
                //Should be an SRTM30*.DEM dataset                
                return readSrtm30HeaderFromFilename(filename);
            }
            else if (Path.GetExtension(filename).ToUpperInvariant() == ".HGT")
            {
                //Should be an SRTM1 or 3*.HGT dataset                                
                return readSrtm1Or3HeaderFromFilename(filename);
            }
            else
            {
                FileInfo fi = new FileInfo(filename);
                // 57600000 is 6000 rows * 4800 columns * 2 bytes, which is the size of an SRTM30
                // tile as defined by Srtm30DemHeader.
                if (fi.Length == 57600000)
                {
                    //Should be an SRTM30*.DEM dataset
                    return readSrtm30HeaderFromFilename(filename);
                }
                else
                {
                    //Should be an SRTM1 or 3*.HGT dataset
                    return readSrtm1Or3HeaderFromFilename(filename);
                }
            }
        }


        /// <summary>
        /// Expects a seven-character name: an e/w letter, three longitude digits, an n/s letter,
        /// and two latitude digits. Other names return null.
        /// </summary>
        private static Srtm30DemHeader readSrtm30HeaderFromFilename(string filename)
        {
            string fileBaseName = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();
            //Do some validation first.
            if (fileBaseName.Length == 7)
            {
                if (fileBaseName.StartsWith("w") | fileBaseName.StartsWith("e"))
                {
                    if (fileBaseName.Substring(4, 1) == "n" | fileBaseName.Substring(4, 1) == "s")
                    {
                        Srtm30DemHeader outHeader = new Srtm30DemHeader();

                        switch (fileBaseName.Substring(0, 1))
                        {
                            case "e":
                                // The name gives the corner of the tile, and half a cell is added
                                // so that ULXMAP sits at the centre of the first cell. For
                                // example, "e020n40" gives 20 + 1/240.
                                outHeader.ULXMAP = (Convert.ToInt32(fileBaseName.Substring(1, 3))) + (outHeader.XDIM / 2);
                                break;
                            case "w":
                                outHeader.ULXMAP = (-1 * Convert.ToInt32(fileBaseName.Substring(1, 3))) + (outHeader.XDIM / 2);
                                break;
                            default:
                                break;
                        }

                        switch (fileBaseName.Substring(4, 1))
                        {
                            case "n":
                                // Latitude is moved half a cell south, so "e020n40" gives ULYMAP
                                // 40 - 1/240.
                                outHeader.ULYMAP = (Convert.ToInt32(fileBaseName.Substring(5, 2))) - (outHeader.YDIM / 2);
                                break;
                            case "s":
                                outHeader.ULYMAP = ((-1) * Convert.ToInt32(fileBaseName.Substring(5, 2))) - (outHeader.YDIM / 2);
                                break;
                            default:
                                break;
                        }
                        return outHeader;

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The size picks the resolution. 25934402 is 3601*3601*2 bytes (SRTM1) and 2884802 is
        /// 1201*1201*2 bytes (SRTM3), and any other size throws.
        /// </summary>
        private static SrtmDemHeader readSrtm1Or3HeaderFromFilename(string filename)
        {
            FileInfo fi = new FileInfo(filename);
            if (fi.Length == 25934402)
            {
                return readSrtm1HeaderFromFilename(filename);
            }
            else if (fi.Length == 2884802)
            {
                return readSrtm3HeaderFromFilename(filename);
            }
            else
            {
                throw new System.Exception("Could not figure out the geographic location of this file.");
            }
        }

        /// <summary>
        /// Expects a seven-character name: an n/s letter, two latitude digits, an e/w letter, and
        /// three longitude digits. Other names return null.
        /// </summary>
        private static SrtmDemHeader readSrtm3HeaderFromFilename(string filename)
        {
            string fileBaseName = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();
            //Do some validation first.
            if (fileBaseName.Length == 7)
            {
                if (fileBaseName.StartsWith("n") | fileBaseName.StartsWith("s"))
                {
                    if (fileBaseName.Substring(3, 1) == "e" | fileBaseName.Substring(3, 1) == "w")
                    {
                        Srtm3DemHeader outHeader = new Srtm3DemHeader();

                        switch (fileBaseName.Substring(3, 1))
                        {
                            case "e":
                                outHeader.ULXMAP = Convert.ToInt32(fileBaseName.Substring(4, 3));
                                break;
                            case "w":
                                outHeader.ULXMAP = -1 * Convert.ToInt32(fileBaseName.Substring(4, 3));
                                break;
                            default:
                                break;
                        }

                        switch (fileBaseName.Substring(0, 1))
                        {
                            case "n":
                                // The name gives the latitude of the tile's bottom row, so the top
                                // row is (NROWS - 1) cells north. For example, "n45e006" gives 45
                                // + 1200/1200 = 46.
                                outHeader.ULYMAP = Convert.ToInt32(fileBaseName.Substring(1, 2)) + ((outHeader.NROWS - 1) * outHeader.YDIM);
                                break;
                            case "s":
                                outHeader.ULYMAP = (-1 * Convert.ToInt32(fileBaseName.Substring(1, 2))) + ((outHeader.NROWS - 1) * outHeader.YDIM);
                                break;
                            default:
                                break;
                        }
                        return outHeader;

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same name parsing as the SRTM3 reader, but with SRTM1 dimensions and cell size.
        /// </summary>
        private static SrtmDemHeader readSrtm1HeaderFromFilename(string filename)
        {
            string fileBaseName = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();
            //Do some validation first.
            if (fileBaseName.Length == 7)
            {
                if (fileBaseName.StartsWith("n") | fileBaseName.StartsWith("s"))
                {
                    if (fileBaseName.Substring(3, 1) == "e" | fileBaseName.Substring(3, 1) == "w")
                    {
                        Srtm1DemHeader outHeader = new Srtm1DemHeader();

                        switch (fileBaseName.Substring(3, 1))
                        {
                            case "e":
                                outHeader.ULXMAP = Convert.ToInt32(fileBaseName.Substring(4, 3));
                                break;
                            case "w":
                                outHeader.ULXMAP = -1 * Convert.ToInt32(fileBaseName.Substring(4, 3));
                                break;
                            default:
                                break;
                        }

                        switch (fileBaseName.Substring(0, 1))
                        {
                            case "n":
                                // For "n45e006" this gives 45 + 3600/3600 = 46, so the top row is
                                // one degree above the name's latitude.
                                outHeader.ULYMAP = Convert.ToInt32(fileBaseName.Substring(1, 2)) + ((outHeader.NROWS - 1) * outHeader.YDIM);
                                break;
                            case "s":
                                outHeader.ULYMAP = (-1 * Convert.ToInt32(fileBaseName.Substring(1, 2))) + ((outHeader.NROWS - 1) * outHeader.YDIM);
                                break;
                            default:
                                break;
                        }
                        return outHeader;

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tool to validate filename. If invalid, will throw an exception.
        /// </summary>
        /// <param name="filename"></param>
        public static bool ValidateSrtm30DemFile(string filename)
        {
            // Each check runs only if the one before it passed, and the message names the first
            // check that failed.
            string errorMessage = string.Empty;
            if (File.Exists(filename))
            {
                FileInfo fi = new FileInfo(filename);
                // The same size as an SRTM30 tile from Srtm30DemHeader, 6000*4800*2 bytes.
                if (fi.Length == 57600000)
                {
                    string fileBaseName = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();
                    if (fileBaseName.StartsWith("w") | fileBaseName.StartsWith("e"))
                    {
                        if (fileBaseName.Substring(4, 1) == "n" | fileBaseName.Substring(4, 1) == "s")
                        {
                            return true;
                        }
                        else
                        {
                            errorMessage = "Filename does not contain an expected character!";
                        }
                    }
                    else
                    {
                        errorMessage = "Filename does not start with an expected character!";
                    }
                }
                else
                {
                    errorMessage = "File is not expected size!";
                }
            }
            else
            {
                errorMessage = "File could not be found!";
            }

            // Every path that fails sets a message, so the method either returns true or throws.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
            else
            {
                return false;
            }

        }

        public static bool ValidateSrtm3DemFile(string filename)
        {
            string errorMessage = string.Empty;
            if (File.Exists(filename))
            {
                FileInfo fi = new FileInfo(filename);
                // 1201*1201*2 bytes. The name must start with n/s and have e/w at index 3, which
                // is the same pattern the SRTM3 header reader parses.
                if (fi.Length == 2884802)
                {
                    string fileBaseName = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();
                    if (fileBaseName.StartsWith("n") | fileBaseName.StartsWith("s"))
                    {
                        if (fileBaseName.Substring(3, 1) == "e" | fileBaseName.Substring(3, 1) == "w")
                        {
                            return true;
                        }
                        else
                        {
                            errorMessage = "Filename does not contain an expected character!";
                        }
                    }
                    else
                    {
                        errorMessage = "Filename does not start with an expected character!";
                    }
                }
                else
                {
                    errorMessage = "File is not expected size!";
                }
            }
            else
            {
                errorMessage = "File could not be found!";
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
            else
            {
                return false;
            }

        }

        public static bool ValidateSrtm1DemFile(string filename)
        {
            string errorMessage = string.Empty;

            if (File.Exists(filename))
            {
                FileInfo fi = new FileInfo(filename);
                // 3601*3601*2 bytes, with the same name pattern as SRTM3 tiles.
                if (fi.Length == 25934402)
                {
                    string fileBaseName = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();
                    if (fileBaseName.StartsWith("n") | fileBaseName.StartsWith("s"))
                    {
                        if (fileBaseName.Substring(3, 1) == "e" | fileBaseName.Substring(3, 1) == "w")
                        {
                            return true;
                        }
                        else
                        {
                            errorMessage = "Filename does not contain an expected character!";
                        }
                    }
                    else
                    {
                        errorMessage = "Filename does not start with an expected character!";
                    }
                }
                else
                {
                    errorMessage = "File is not expected size!";
                }
            }
            else
            {
                errorMessage = "File could not be found!";
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
            else
            {
                return false;
            }

        }
    }

    public class SrtmDemHeader
    {
        public SrtmDemHeader()
        {
            // Defaults for every tile kind: big-endian ("M") byte order, band-interleaved-by-line
            // layout, one band, 16-bit samples. Rows, columns, origin and cell size stay zero
            // until a subclass or header file sets them.
            BYTEORDER = "M";
            LAYOUT = "BIL";
            NBANDS = 1;
            NBITS = 16;

            BANDGAPBYTES = 0;
        }
        public string BYTEORDER { get; set; }
        public string LAYOUT { get; set; }
        public int NROWS { get; set; }
        public int NCOLS { get; set; }
        public int NBANDS { get; set; }
        public int NBITS { get; set; }
        public int BANDROWBYTES { get; set; }
        public int TOTALROWBYTES { get; set; }
        public int BANDGAPBYTES { get; set; }
        public double NODATA { get; set; }
        public double ULXMAP { get; set; }
        public double ULYMAP { get; set; }
        public double XDIM { get; set; }
        public double YDIM { get; set; }
    }

    public class Srtm30DemHeader : SrtmDemHeader
    {
        public Srtm30DemHeader()
        {
            // SRTM30 tiles are 6000 rows by 4800 columns. These defaults also apply to keys that
            // are missing from a .hdr file read by readHeaderFromFile.
            NROWS = 6000;
            NCOLS = 4800;
            BANDROWBYTES = NBITS * NCOLS;
            TOTALROWBYTES = BANDROWBYTES * NBANDS;
            // 1/120 degree per cell, so 4800 columns span 40 degrees and 6000 rows span 50
            // degrees.
            XDIM = 0.008333333333333333;
            YDIM = 0.008333333333333333;
            NODATA = -9999;
        }
    }

    public class Srtm3DemHeader : SrtmDemHeader
    {
        public Srtm3DemHeader()
        {
            NROWS = 1201;
            NCOLS = 1201;
            BANDROWBYTES = NBITS * NCOLS;
            TOTALROWBYTES = BANDROWBYTES * NBANDS;
            // 1/1200 degree per cell, so the 1200 steps between 1201 samples span exactly one
            // degree.
            XDIM = 0.0008333333333333334;
            YDIM = 0.0008333333333333334;
            NODATA = -32768;
        }
    }

    public class Srtm1DemHeader : SrtmDemHeader
    {
        public Srtm1DemHeader()
        {
            NROWS = 3601;
            NCOLS = 3601;
            BANDROWBYTES = NBITS * NCOLS;
            TOTALROWBYTES = BANDROWBYTES * NBANDS;
            // 1/3600 degree per cell, so the 3600 steps between 3601 samples span one degree.
            XDIM = 0.0002777777777777778;
            YDIM = 0.0002777777777777778;
            NODATA = -32768;
        }
    }

}
