/*
 * A process-wide text logger with file rotation and zip archiving. Log puts lines on a concurrent
 * queue and, when no drain task is running, starts one. That task appends the queue to the current
 * log file every 15 seconds until it sees the file name or the queue replaced. NewLogFileName is
 * that replacement step: it flushes leftovers into the old file, picks a new UTC-stamped name,
 * swaps in a fresh queue and, in the background, packs the .log files into a report zip and a main
 * zip. Setup must run first, because LogDirectory starts null and both file creation and zipping
 * depend on it.
 */
using CommonLib;
using CommonLib.HelperCode;
using Ionic.Zip;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommonWindows.HelperCode
{
    public static class DiagnosticsLogger
    {
        // LOGGING
        public static bool IsLoggingActive { get; set; } = true;

        // Max sizes
        public static readonly long MAXZIPFILESIZE = 500000000;        //500 MB
        public static readonly long MAXREPORTZIPFILESIZE = 10000000;   // 10 MB
        public static readonly long MAX_LOGFILE_SIZE = 100000000;      //100 MB

        /// <summary>
        /// The single background drain task. A new one is started only when this is null or has
        /// completed.
        /// </summary>
        public static Task LogProcessingThread;

        /// <summary>
        /// LogDirectory and the zip names are set before NewLogFileName, which creates the
        /// directory and starts the zip work that uses them. Without an applicationName, the name
        /// comes from the entry assembly.
        /// </summary>
        public static void Setup(string logDirectory, string applicationName = null, string fileName = null)
        {
            ApplicationName = applicationName ?? Assembly.GetEntryAssembly().GetName().Name;
            LogDirectory = logDirectory;
            LogZipFileName = Path.Combine(LogDirectory, ApplicationName + "_LogZip.zip");
            ReportZipFileName = Path.Combine(LogDirectory, ApplicationName + "_ReportLogZip.zip");
            fileName = fileName ?? "NewProject";
            NewLogFileName(fileName);
        }

        public static string LogDirectory { get; set; } = null;

        public static string ApplicationName { get; private set; }

        public static string LogZipFileName { get; private set; }

        public static string ReportZipFileName { get; private set; }

        private static string _currentProjectName = "";

        private static string _diagnosticsLogFilename;
        public static string CurrentLogFilename
        {
            get
            {
                // Reading the name before any file has been chosen creates a default-named file.
                // That still requires LogDirectory to be set.
                if (string.IsNullOrWhiteSpace(_diagnosticsLogFilename))
                {
                    NewLogFileName();
                }
                return _diagnosticsLogFilename;
            }
            set
            {
                _diagnosticsLogFilename = value;
            }
        }

        /// <summary>
        /// _currentProjectName keeps the name without the swap suffix. A size rollover started from
        /// the drain task passes only that name, so the new file loses "[Swap]".
        /// </summary>
        public static void NewLogFileName(string projectName = "NewProject", bool isSwapped = false)
        {
            //Save current project name
            _currentProjectName = projectName;

            if (isSwapped)
            {
                projectName += "[Swap]";
            }
            var directoryPath = LogDirectory;
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            //Attempt to write any remaining logs to the previous log
            try
            {
                // At this point CurrentLogFilename still names the old file. The queue the running
                // task reads is drained into that file here, because once the name changes the
                // task exits without writing what is left. When no task is running, any leftovers
                // stay in that queue.
                if (logCacheForThread.Count > 0 && LogProcessingThread != null && !LogProcessingThread.IsCompleted)
                {
                    using (var streamWriter = new StreamWriter(CurrentLogFilename, true, Encoding.UTF8, 65536))
                    {
                        while (logCacheForThread.TryDequeue(out string s))
                        {
                            streamWriter.WriteLine(s);
                        }
                        streamWriter.Flush();
                    }
                }
            }
            catch (IOException ex)
            {
                Telemetry.TrackException(ex, true);
                //do nothing, ok if all logs don't get saved
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                //do nothing, ok if all logs don't get saved
            }

            //Create or open new logfile
            CurrentLogFilename = Path.Combine(directoryPath, string.Format("{0:[yyyy-MM-dd_HH-mm-ss]}{1}.log", DateTime.UtcNow, projectName)
                                                               .Replace(" ", "_"));

            // The new file name is a bracketed UTC timestamp followed by the project name, with
            // spaces turned into underscores. Replacing the queue object is what tells a running
            // drain task to stop. Entries queued here are not written until a later Log call
            // starts a new task.
            _logCache = new ConcurrentQueue<string>();

            //Start messages log zip
            Task.Run(() =>
            {
                // The report zip uses a 90-day window and a 10 MB cap. Only if that succeeds is
                // the main zip built, with a 365-day window and a 500 MB cap. With cleanOldLogs
                // set, .log files already stored in the main zip are deleted. The task is not
                // awaited.
                var reportedZipCleaned = LogsToZip(ReportZipFileName, -90, MAXREPORTZIPFILESIZE, false);
                if (reportedZipCleaned)
                {
                    LogsToZip(LogZipFileName, -365, MAXZIPFILESIZE, reportedZipCleaned);
                }
            });

            //Log Program version
            if (Assembly.GetEntryAssembly() != null)
            {
                _logCache.Enqueue(ApplicationName + " :: v" + AssemblyInfoHelper.AssemblyVersionRemote(Assembly.GetEntryAssembly()).ToString());
            }
            _logCache.Enqueue("Project " + projectName);

            //Save log data in the last file, cache will be written in a different thread soon
        }

        /// <summary>
        /// days is a negative offset. The cutoff starts that many days back. While the file is over
        /// maxFileSize, entries modified before the cutoff are removed, and then the cutoff moves
        /// one day later, until it passes now. For example, with -90 and a 12 MB file under a 10 MB
        /// cap, entries older than 90 days go first, then those older than 89 days, and so on.
        /// Entries newer than now are never removed.
        /// </summary>
        public static void DeleteOldFilesInZip(string fileName, int days, long maxFileSize)
        {
            if (File.Exists(fileName))
            {
                var f = new FileInfo(fileName);
                DateTime finalTimeOfFileCreation = DateTime.Now.AddDays(days);
                while (f.Length > maxFileSize && DateTime.Now >= finalTimeOfFileCreation)
                {
                    using (ZipFile zip = ZipFile.Read(fileName))
                    {
                        var entriesToDelete = zip.Entries.Where(entry => entry.LastModified < finalTimeOfFileCreation).ToList();
                        foreach (var entry in entriesToDelete)
                        {
                            zip.RemoveEntry(entry.FileName);
                            // Saving after each removal lets the new length be checked, at the
                            // cost of rewriting the archive for every entry.
                            zip.Save(fileName);
                            f = new FileInfo(fileName);
                            if (f.Length <= maxFileSize)
                            {
                                // This leaves only the foreach. The while condition then sees the
                                // size within the cap and stops.
                                break;
                            }
                        }
                    }

                    finalTimeOfFileCreation = finalTimeOfFileCreation.AddDays(1);
                    f = new FileInfo(fileName);
                }
            }
        }

        /// <summary>
        /// All work happens on a copy named "&lt;zip&gt;_temp.zip". It is filled with the log files
        /// written inside the window, trimmed, and then moved over the original. The result is true
        /// only if every step ran. Caught exceptions give false and leave the original zip in place
        /// unless the failure came after its deletion.
        /// </summary>
        public static bool LogsToZip(string zipFileName, int days, long maxFileSize, bool cleanOldLogs)
        {
            var directoryInfo = Directory.CreateDirectory(LogDirectory);
            //Get all of the filenames
            var logFiles = directoryInfo.GetFiles("*.log", SearchOption.TopDirectoryOnly);
            // Any .tmp files in the log directory are treated as leftovers and deleted below.
            var oldTempFiles = directoryInfo.GetFiles("*.tmp", SearchOption.TopDirectoryOnly);
            //getting a temp file
            var directoryPath = Path.GetDirectoryName(zipFileName);
            var fileName = Path.GetFileNameWithoutExtension(zipFileName);
            var tempFileName = Path.Combine(directoryPath, fileName);
            tempFileName += "_temp.zip";

            try
            {
                // The window is counted from midnight today, while DeleteOldFilesInZip counts from
                // the current time.
                var finalTimeOfFileCreation = DateTime.Today.AddDays(days);
                // Removing a leftover temp file is needed because File.Copy without overwrite
                // throws when the target exists.
                File.Delete(tempFileName);
                foreach (var fi_temp in oldTempFiles)
                {
                    File.Delete(fi_temp.FullName);
                }
                //Starter checks
                validateZip(zipFileName);
                File.Copy(zipFileName, tempFileName);

                //Add new files
                if (ZipFile.IsZipFile(tempFileName))
                {
                    // The empty file that validateZip creates is not a zip, so a first run takes
                    // the else branch and builds a new archive.
                    using (var zip = ZipFile.Read(tempFileName))
                    {
                        var entriesToDelete = new List<ZipEntry>();
                        // Log files older than the window are not added. Their existing entries
                        // are left untouched.
                        var fileInfosWithinTimeFrame = logFiles.Where(file => file.LastWriteTime > finalTimeOfFileCreation).ToList();
                        foreach (var fileInfo in fileInfosWithinTimeFrame)
                        {
                            // Entries with the same name are removed before re-adding, so each log
                            // file appears once, holding its latest bytes.
                            foreach (var entry in zip.Entries.Where(entry => entry.FileName == fileInfo.Name))
                            {
                                entriesToDelete.Add(entry);
                            }
                        }

                        //Remove all entries that are going to be rewritten
                        zip.RemoveEntries(entriesToDelete);

                        //Add all of the log files
                        foreach (var fileInfo in fileInfosWithinTimeFrame)
                        {
                            zip.AddEntry(fileInfo.Name, File.ReadAllBytes(fileInfo.FullName));
                        }
                        zip.Save(tempFileName);
                    }
                }
                else
                {
                    // The invalid temp copy is deleted so the new ZipFile starts empty, and Save
                    // writes it under the same name.
                    File.Delete(tempFileName);
                    using (var zip = new ZipFile(tempFileName))
                    {
                        foreach (var fileInfo in logFiles.Where(file => file.LastWriteTime > finalTimeOfFileCreation).ToList())
                        {
                            zip.AddEntry(fileInfo.Name, File.ReadAllBytes(fileInfo.FullName));
                        }
                        zip.Save();
                    }
                }

                DeleteOldFilesInZip(tempFileName, days, maxFileSize);
                // File.Move does not overwrite, so the old zip is deleted first.
                File.Delete(zipFileName);
                File.Move(tempFileName, zipFileName);
                // This checks the main zip whatever zipFileName was. A log file is deleted only if
                // an entry with its name exists and its write time and length still match the
                // listing taken at the start. A file appended since then is kept.
                if (cleanOldLogs && File.Exists(LogZipFileName))
                {
                    using (var zip = new ZipFile(LogZipFileName))
                    {
                        foreach (var file in logFiles.ToList())
                        {
                            if (zip.Any(f => f.FileName == file.Name)
                                && File.GetLastWriteTimeUtc(file.FullName) == file.LastWriteTimeUtc
                                && new FileInfo(file.FullName).Length == file.Length)
                            {
                                File.Delete(file.FullName);
                            }
                        }
                    }
                }
                return true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (OverflowException e)
            {
                Telemetry.TrackException(e);
                if (File.Exists(LogZipFileName))
                {
                    try
                    {
                        Telemetry.TrackTrace(string.Format("Failed to read, file size: {0}", new FileInfo(LogZipFileName).Length));
                    }
                    catch
                    {
                        //do nothing
                    }
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
            }
            return false;
        }

        /// <summary>
        /// Ensures a file exists at zipFileName. An unreadable zip is deleted and replaced by an
        /// empty file, which LogsToZip then treats as not a zip. On UnauthorizedAccessException,
        /// the file is left as it is.
        /// </summary>
        private static void validateZip(string zipFileName)
        {
            if (File.Exists(zipFileName))
            {
                try
                {
                    using (var fs = new FileStream(zipFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                    {
                        using (var zip = ZipFile.Read(fs))
                        {
                            if (zip.Entries.Count < 0) //don't think this will ever happen but test anyway.
                            {
                                File.Delete(zipFileName);
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (Exception)
                {
                    // problem reading the zip file, create new file
                    File.Delete(zipFileName);
                }
            }
            if (!File.Exists(zipFileName))
            {
                // Disposing releases the handle at once, so the File.Copy that follows can open
                // the file.
                File.Create(zipFileName).Dispose();
            }
        }

        /// <summary>
        /// The front queue that Log writes to. It is replaced each time NewLogFileName runs.
        /// </summary>
        private static ConcurrentQueue<string> _logCache { get; set; } = new ConcurrentQueue<string>();

        public static void Log(string text)
        {
            // When logging is off, the text is dropped, not buffered.
            if (!IsLoggingActive) { return; }
            _logCache.Enqueue(text);

            tryStartLogProcessor();
        }

        private static void tryStartLogProcessor()
        {
            if (LogProcessingThread == null || LogProcessingThread.IsCompleted)
            {
                LogProcessingThread = Task.Run(() =>
                {
                    // Thread-pool threads are reused, and a thread's name can be set only once, so
                    // a thread that already has a name keeps it.
                    if (Thread.CurrentThread.Name == null)
                    {
                        Thread.CurrentThread.Name = "Diagnostics Logger Thread";
                    }
                    try
                    {
                        // These snapshots of the file name and the queue are what the loop
                        // compares against to notice a NewLogFileName call.
                        var oldFileName = CurrentLogFilename;
                        logCacheForThread = _logCache;

                        while (true)
                        {
                            //This handles the case where there has been a NewLogFileName call
                            if (oldFileName != CurrentLogFilename || logCacheForThread != _logCache) { return; }

                            // The file is opened per batch and closed before the sleep, so it is
                            // not held between writes.
                            using (var streamWriter = new StreamWriter(CurrentLogFilename, true, Encoding.UTF8, 65536))
                            {
                                while (logCacheForThread.TryDequeue(out string s))
                                {
                                    streamWriter.WriteLine(s);
                                }
                                streamWriter.Flush();
                            }

                            //Creates a new log if the current log got too big
                            var f = new FileInfo(oldFileName);
                            // At 100 MB, the task itself rotates the file. Inside NewLogFileName,
                            // this task is still running, so any leftovers go into the old file.
                            // The check that follows then ends the task, and the next Log call
                            // starts a new one.
                            if (f.Length >= MAX_LOGFILE_SIZE)
                            {
                                NewLogFileName(_currentProjectName);
                            }

                            //If the filename or log object has changed during the write, then we're done here.
                            if (oldFileName != CurrentLogFilename || logCacheForThread != _logCache) { return; }

                            // Lines logged during the pause wait up to 15 seconds before reaching
                            // the file.
                            Thread.Sleep(TimeSpan.FromSeconds(15));
                        }
                    }
                    catch (IOException ex)
                    {
                        // After an error, the task ends after a 3-second pause. Unwritten lines
                        // stay queued until a later Log call starts a new task.
                        Telemetry.TrackException(ex, true);
                        Thread.Sleep(TimeSpan.FromSeconds(3));
                    }
                    catch (Exception e)
                    {
                        Telemetry.TrackException(e);
                        Thread.Sleep(TimeSpan.FromSeconds(3));
                    }
                });
            }
        }

        /// <summary>
        /// The queue the current drain task reads, normally the same object as _logCache.
        /// NewLogFileName flushes this one into the old file.
        /// </summary>
        public static ConcurrentQueue<string> logCacheForThread = new ConcurrentQueue<string>();

    }
}
