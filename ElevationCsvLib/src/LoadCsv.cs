/*
 * Load takes a FileOpenDefinitions argument and returns at once, leaving it untouched.
 */
using CommonLib.HelperCode;
using ElevationCsvLib;

namespace ElevationCsvLib
{
    public class LoadCsv
    {
        public static void Load(FileOpenDefinitions fileOpenDefinitions)
        {
        }
    }
}
