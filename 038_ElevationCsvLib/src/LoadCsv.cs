using CommonLib.AsynchronousFileOperationsHelper;
using CommonLib.HelperCode;
using CommonLib.Raster.AsciiRasterHelper;
using CommonLib.StatusBarWork;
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
