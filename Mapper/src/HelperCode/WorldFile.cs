/*
 * Reads a world file, the six-line text file that places a raster image in map coordinates, and
 * exposes its lines as numbers. The file is read once in the constructor, and each property parses
 * its line again on every read.
 */
using System;
using System.Collections;
using System.IO;
using CommonLib;

// https://en.wikipedia.org/wiki/World_file
namespace Mapper.HelperCode
{
    public class WorldFile
    {
        readonly string _msFileName;
        readonly ArrayList _alWorldFile = new ArrayList();

        public WorldFile(string sFileName)
        {
            _msFileName = sFileName;
            ParseWorldFile();
        }

        void ParseWorldFile()
        {
            try
            {
                using (var sr = new StreamReader(_msFileName))
                { string sLine;
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        // Each line is stored trimmed and in file order, so index 0 holds the
                        // first line.
                        _alWorldFile.Add(sLine.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged and swallowed, leaving only the lines read so far; a
                // property whose index was not reached then throws ArgumentOutOfRangeException.
                Telemetry.TrackException(ex);
                Console.WriteLine("The file could not be read:");
                Console.WriteLine(ex.Message);
            }
        }

        public double XScale => Convert.ToDouble(_alWorldFile[0]);
        public double YRotation => Convert.ToDouble(_alWorldFile[1]);
        public double XRotation => Convert.ToDouble(_alWorldFile[2]);
        public double YScale => Convert.ToDouble(_alWorldFile[3]);
        public double XOrigin => Convert.ToDouble(_alWorldFile[4]);
        public double YOrigin => Convert.ToDouble(_alWorldFile[5]);
    }
}
