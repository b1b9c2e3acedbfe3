using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using JdEicHelpers;
using JohnDeere.EIC.Models.RCD.Log;

namespace ControlGradeDesign
{
    /// <summary>
    /// Reads the logged data streams of an RCD folder through the display SDK. Each log comes back
    /// as its metadata and its columns of values as text, one column for each entry of
    /// AvailableData in the same order, one value for each logged record. The RCD contents list
    /// reads the columns by position, so they are always the channels named in COLUMNS.
    /// </summary>
    public class LogHelpers
    {
        /// <summary>
        /// 0 longitude and 1 latitude in degrees, 2 elevation in metres, 5 vertical accuracy in
        /// millimetres; 3 and 4 are read by no caller. A stream missing any of them holds no
        /// elevations and is left out.
        /// </summary>
        private static readonly string[] COLUMNS = { "Longitude", "Latitude", "Elevation", "Heading", "Speed", "Vertical accuracy" };

        /// <summary>
        /// The aliases of all logged data streams of the folder, whether they hold elevations or
        /// not. Verbose and progress are not used: only the names are read.
        /// </summary>
        public static List<string> ImportLogStreamAliasesFromRcd(DirectoryInfo directoryInfo, Guid hostId, bool verbose, ProgressChangedEventHandler progress)
        {
            return logStreams(directoryInfo.FullName, hostId).Select(s => s.Alias).ToList();
        }

        /// <summary>
        /// The streams of the folder whose alias is in aliases (all of them when aliases is null),
        /// in card order. Progress is reported before each stream, and a cancellation seen then
        /// gives null. Verbose is not used.
        /// </summary>
        public static List<Tuple<LogMetadata, List<List<string>>>> ImportElevationsFromRcd(string directory, Guid hostId, List<string> aliases, bool verbose, CancellationToken cancellationToken, ProgressChangedEventHandler progress)
        {
            var streams = logStreams(directory, hostId).Where(s => aliases == null || aliases.Contains(s.Alias)).ToList();
            var logs = new List<Tuple<LogMetadata, List<List<string>>>>();
            for (int i = 0; i < streams.Count; i++)
            {
                progress?.Invoke(null, new ProgressChangedEventArgs(100 * i / streams.Count, "Importing " + streams[i].Alias));
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                var log = readLog(streams[i]);
                if (log != null) logs.Add(log);
            }

            return logs;
        }

        /// <summary>
        /// Every logged data stream of the folder that holds elevations, in card order.
        /// </summary>
        public List<Tuple<LogMetadata, List<List<string>>>> ImportElevationsFromSwmRcd(DirectoryInfo directoryInfo, Guid hostId)
        {
            return logStreams(directoryInfo.FullName, hostId).Select(readLog).Where(log => log != null).ToList();
        }

        private static IEnumerable<ILogStream> logStreams(string directory, Guid hostId)
        {
            return RcdHelpers.GetModelForPath(directory, hostId).GetAllStreams().OfType<ILogStream>();
        }

        /// <summary>
        /// Values are written with the current culture, as the callers read them back with
        /// Convert.ToDouble.
        /// </summary>
        private static Tuple<LogMetadata, List<List<string>>> readLog(ILogStream stream)
        {
            stream.Import();
            var channels = COLUMNS.Select(name => stream.Channels.FirstOrDefault(c => c.Name == name)).ToList();
            stream.Release();
            if (channels.Contains(null))
            {
                return null;
            }

            var metadata = new LogMetadata
            {
                Grower = stream.Field.Farm.Client.Name,
                Farm = stream.Field.Farm.Name,
                Field = stream.Field.Name,
                AvailableData = channels.Select(c => new DataType { Name = c.Name, ShortName = c.Name, Units = c.Units }).ToList()
            };
            return Tuple.Create(metadata, channels.Select(c => c.Values.Select(v => v.ToString("R")).ToList()).ToList());
        }
    }
}
