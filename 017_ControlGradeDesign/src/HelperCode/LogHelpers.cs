using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using JdEicHelpers;

namespace ControlGradeDesign
{
    /// <summary>
    /// Reads the logged data (documentation streams) of an RCD folder. The logged data are read by the
    /// display SDK, whose stand-in (JohnDeere.EIC) holds no log streams: every read fails with a
    /// message, which the callers show.
    /// </summary>
    public class LogHelpers
    {
        private const string NotAvailable = "Reading logged data from an RCD folder is not available in this build.";

        public static List<string> ImportLogStreamAliasesFromRcd(DirectoryInfo directoryInfo, Guid hostId, bool verbose, ProgressChangedEventHandler progress)
        {
            throw new NotSupportedException(NotAvailable);
        }

        public static List<Tuple<LogMetadata, List<List<string>>>> ImportElevationsFromRcd(string directory, Guid hostId, List<string> aliases, bool verbose, CancellationToken cancellationToken, ProgressChangedEventHandler progress)
        {
            throw new NotSupportedException(NotAvailable);
        }

        public List<Tuple<LogMetadata, List<List<string>>>> ImportElevationsFromSwmRcd(DirectoryInfo directoryInfo, Guid hostId)
        {
            throw new NotSupportedException(NotAvailable);
        }
    }
}
