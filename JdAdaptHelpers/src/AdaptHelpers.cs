/*
 * Loads ADAPT plugins from an "ADAPT" folder next to the executing assembly into one shared
 * DataProvider. It then imports a data card into application data models and turns each logged
 * operation into a labelled pair. GetOperationData loads plugins on first use, checks that some
 * exist, then hands off to a lazy iterator with a fixed initialize string. Imported models are
 * kept in the static ApplicationDataModels, which export reads, so an import must run before any
 * export. Labels combine grower, farm and field names from each catalog with the start date and
 * operation type, and repeats of a logged data's first op are dropped.
 */
using CommonLib;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.PluginManager;
using AgGateway.ADAPT.PluginManager.Plugins;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.ComponentModel;

namespace JdAdaptHelpers
{
    public static class AdaptHelpers
    {
        /// <summary>
        /// Replaced as a whole by each import and shared by every caller because it is static;
        /// export picks one model from it by catalog description.
        /// </summary>
        public static IList<ApplicationDataModel> ApplicationDataModels { get; set; } = new List<ApplicationDataModel>();
        /// <summary>
        /// One provider for the whole process; a non-null PluginFactory on it is taken to mean
        /// plugins were already loaded.
        /// </summary>
        private static readonly DataProvider DATAPROVIDER = new DataProvider();

        /// <summary>
        /// Plugin loading and the availability check happen eagerly here, but getOperationData is
        /// an iterator, so the import and its "Not supported data format" exception only happen
        /// once the caller starts enumerating. The callback may be null.
        /// </summary>
        public static IEnumerable<(string, OperationData)> GetOperationData(string path, ProgressChangedEventHandler callback)
        {
            if (!arePluginsLoaded())
            {
                //load plugins
                var dllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                loadPlugins(Path.Combine(dllDirectory, "ADAPT"));
            }
            // This runs even when plugins were loaded earlier, so an empty plugin folder fails
            // here rather than deeper inside the import.
            if (DATAPROVIDER.AvailablePlugins.Count == 0)
            {
                throw new FileNotFoundException("Unable to find any handlers to parse this data. This is likely an install issue");
            }
            return getOperationData(path, "ebcba275-fe1e-4ffb-8811-40864ae45bf8", callback: callback);
        }

        public static ObservableCollection<string> AvailablePlugins()
        {
            if (DATAPROVIDER == null) return new ObservableCollection<string>();
            // Returns a new collection, so callers can change it without touching the provider's
            // own list.
            return new ObservableCollection<string>(DATAPROVIDER.AvailablePlugins);
        }

        /// <summary>
        /// Throws FileNotFoundException when the folder is missing; Initialize must run before
        /// AvailablePlugins is read.
        /// </summary>
        private static ObservableCollection<string> loadPlugins(string path)
        {
            if (!Directory.Exists(path)) throw new FileNotFoundException($"The plugin path '{path}' does not exist?");
            DATAPROVIDER.Initialize(path);
            if (DATAPROVIDER.AvailablePlugins == null) throw new InvalidOperationException("There are no available Adapt plugins?");
            return DATAPROVIDER.AvailablePlugins;
        }

        /// <summary>
        /// Treats a set PluginFactory as the sign that Initialize has run.
        /// </summary>
        private static bool arePluginsLoaded()
        {
            return DATAPROVIDER.PluginFactory != null;
        }


        /// <summary>
        /// Requires an earlier import to have filled ApplicationDataModels. First throws
        /// InvalidOperationException when no catalog description matches cardProfileSelectedText.
        /// </summary>
        private static void export(string pluginName, string initializeString, string exportPath, string cardProfileSelectedText)
        {
            var plugin = DATAPROVIDER.GetPlugin(pluginName);
            if (ApplicationDataModels == null || ApplicationDataModels.Count == 0 || plugin == null)
                throw new Exception("Could not export, either not a compatible plugin or no data model to export");
            // The match ignores case, so "Field A" selects a catalog described as "field a".
            var adm = ApplicationDataModels.First(x => x.Catalog.Description.ToLower().Equals(cardProfileSelectedText.ToLower()));
            DataProvider.Export(plugin, adm, initializeString, getExportDirectory(exportPath));
        }

        private static string import(string path, string initializeString, Action<int, object> callback )
        {
            return importDataCard(path, initializeString, callback );
        }

        /// <summary>
        /// Imports synchronously, reporting progress through callback, and labels ops with full
        /// start and end text. It then reads the spatial records of each op into point text. Any
        /// exception is tracked and printed, and the method returns an empty string in every case.
        /// </summary>
        private static string importDataCard(string datacardPath, string initializeString, Action<int,object> callback)
        {
            try
            {
                callback.Invoke(0, "Importing from data log...");
                ApplicationDataModels = DATAPROVIDER.Import(datacardPath, initializeString);
                if (ApplicationDataModels == null || ApplicationDataModels.Count == 0) { throw new Exception("Not supported data format."); }
                callback.Invoke(0, ApplicationDataModels.Count.ToString() + " data models found...");

                //Get names
                var dictNames = new Dictionary<int, string>();
                for (int j = 0; j < ApplicationDataModels.Count; j++)
                {
                    //extract
                    var cat = ApplicationDataModels[j].Catalog;
                    // All farms, fields and growers of all models share one dictionary keyed by
                    // ReferenceId, so a repeated id makes Add throw ArgumentException.
                    foreach (var farm in cat.Farms) { dictNames.Add(farm.Id.ReferenceId, farm.Description); }
                    foreach (var field in cat.Fields) { dictNames.Add(field.Id.ReferenceId, field.Description); }
                    foreach (var grow in cat.Growers) { dictNames.Add(grow.Id.ReferenceId, grow.Name); }
                }

                callback.Invoke(0, dictNames.Count.ToString() + " named entities found...");

                Dictionary<string, OperationData> opDataDict = new Dictionary<string, OperationData>();
                for (int j = 0; j < ApplicationDataModels.Count; j++)
                {
                    var adm = ApplicationDataModels[j];
                    var l_OpId = 0;
                    foreach (var loggedData in adm.Documents.LoggedData)
                    {
                        int recCount = 0;
                        DateTime? previousStart = null;
                        DateTime? previousEnd = null;
                        OperationTypeEnum? previousType = null;

                        //Identify Ops
                        foreach (var op in loggedData.OperationData)
                        {
                            l_OpId++;
                            recCount++;

                            //Get the Grower/Farm/Field if there
                            var Grower = loggedData.GrowerId == null ? "No Grower" : dictNames[loggedData.GrowerId.Value];
                            var Farm = loggedData.FarmId == null ? "No Farm" : dictNames[loggedData.FarmId.Value];
                            var Field = loggedData.FieldId == null ? "No Field" : dictNames[loggedData.FieldId.Value];

                            //Get start/end times
                            var startTime = loggedData.TimeScopes.Where(t => (t.DateContext == DateContextEnum.ActualStart)).FirstOrDefault()?.TimeStamp1;
                            var endTime = loggedData.TimeScopes.Where(t => (t.DateContext == DateContextEnum.ActualEnd)).FirstOrDefault()?.TimeStamp1;
                            var startTimeAsString = startTime == null ? "Unknown" : startTime.ToString();
                            var endTimeAsString = endTime == null ? "Unknown" : endTime.ToString();

                            //Get difference
                            var diff = startTime != null && endTime != null ? endTime.Value.Subtract(startTime.Value) : new TimeSpan(0);
                            // A span of 1 day, 2 hours, 3 minutes and 4 seconds gives "1d2h3m4s";
                            // a zero span, including when either time is missing, gives "N/A".
                            var diffAsString = diff.TotalMilliseconds == 0 ? "N/A" : diff.Days.ToString() + "d" + diff.Hours.ToString() + "h" + diff.Minutes.ToString() + "m" + diff.Seconds.ToString() + "s";

                            //Get some attributes
                            var opString = $"{l_OpId}-{recCount}. {Grower}/{Farm}/{Field} {startTimeAsString} - {endTimeAsString} ({diffAsString}) {op.OperationType}";
                            Console.WriteLine(opString);

                            // Only the first op of each logged data records the reference values,
                            // so later ops are compared with that first one, not with their direct
                            // predecessor.
                            if (recCount == 1) { previousStart = startTime; previousEnd = endTime; previousType = op.OperationType; }
                            //For dups - skip - if start time, end time and operation type are same as previous ignore the record (fix for sample card that has multiple identical ops)
                            if (recCount > 1 && startTime == previousStart && endTime == previousEnd && op.OperationType == previousType) { continue; }
                            // A 90-minute span adds " (1.5hr)"; hours are rounded to two places.
                            opString += " (" + Math.Round(diff.TotalHours, 2).ToString() + "hr)";

                            //Add to dictionary
                            opDataDict.Add(opString, op);
                        }
                    }
                }

                //Brake into Ops
                var dictCounter = 0;
                foreach (var key in opDataDict.Keys)
                {
                    dictCounter++;
                    // Percent of keys handled so far, e.g. key 3 of 4 gives 75.
                    var idx = Convert.ToInt32(100 * ((double)dictCounter / (double)opDataDict.Keys.Count));
                    string message = "Processing " + dictCounter.ToString() + " of " + opDataDict.Keys.Count.ToString() + " data models";
                    callback.Invoke(idx, message);

                    var op = opDataDict[key];
                    
                    //Do for every Op
                    if (op.GetSpatialRecords == null) { Console.WriteLine(key + " == null"); continue; }
                    // GetSpatialRecords is a delegate, so it is checked for null before being
                    // called; ToList reads the records once for both the count and the loop.
                    var recordList = op.GetSpatialRecords().ToList();
                    Console.WriteLine(key + " == " + recordList.Count.ToString() + " records found");
                    StringBuilder txt = new StringBuilder();

                    //Write geometry
                    foreach (var d in recordList)
                    {
                        // Only point geometries are written, one "X,Y,Z" line each; other shapes
                        // are passed over.
                        if (d.Geometry is AgGateway.ADAPT.ApplicationDataModel.Shapes.Point)
                        {
                            AgGateway.ADAPT.ApplicationDataModel.Shapes.Point p = (AgGateway.ADAPT.ApplicationDataModel.Shapes.Point)d.Geometry;

                            txt.AppendLine(p.X.ToString() + "," + p.Y.ToString() + "," + p.Z.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so a caller cannot tell failure from success by
                // the result.
                Telemetry.TrackException(ex);
                Console.WriteLine(ex.Message);
            }

            return "";
        }


        /// <summary>
        /// Reassigns ApplicationDataModels on the first MoveNext. Ops of one logged data are
        /// gathered into a list before any is yielded, so an exception inside a logged data yields
        /// none of its ops, while earlier logged data were already handed out.
        /// </summary>
        private static IEnumerable<(string, OperationData)> getOperationData(string datacardPath, string initializeString, ProgressChangedEventHandler callback)
        {
            callback?.Invoke(null, new ProgressChangedEventArgs(0, "Importing from data log."));
            ApplicationDataModels = DATAPROVIDER.Import(datacardPath, initializeString);
            if (ApplicationDataModels == null || ApplicationDataModels.Count == 0)
            {
                throw new Exception("Not supported data format.");
            }
            callback?.Invoke(null, new ProgressChangedEventArgs(0, $"{ApplicationDataModels.Count} data models found."));

            //Get names
            var dictNames = new Dictionary<int, string>();
            // Same shared name table as the synchronous import, with the same ArgumentException on
            // a repeated ReferenceId.
            for (int j = 0; j < ApplicationDataModels.Count; j++)
            {
                //extract
                var cat = ApplicationDataModels[j].Catalog;
                foreach (var farm in cat.Farms) { dictNames.Add(farm.Id.ReferenceId, farm.Description); }
                foreach (var field in cat.Fields) { dictNames.Add(field.Id.ReferenceId, field.Description); }
                foreach (var grow in cat.Growers) { dictNames.Add(grow.Id.ReferenceId, grow.Name); }
            }
            callback?.Invoke(null, new ProgressChangedEventArgs(0, $"{dictNames.Count} named entities found."));

            for (int j = 0; j < ApplicationDataModels.Count; j++)
            {
                var adm = ApplicationDataModels[j];
                var l_OpId = 0;
                foreach (var loggedData in adm.Documents.LoggedData)
                {
                    int recCount = 0;
                    DateTime? previousStart = null;
                    DateTime? previousEnd = null;
                    OperationTypeEnum? previousType = null;
                    // A list, not a dictionary, so identical labels may both be yielded.
                    var opStrings = new List<(string, OperationData)>();

                    try
                    {
                        //Identify Ops
                        foreach (var op in loggedData.OperationData)
                        {
                            l_OpId++;
                            recCount++;

                            //Get the Grower/Farm/Field if there
                            var Grower = loggedData.GrowerId == null ? "No Grower" : dictNames[loggedData.GrowerId.Value];
                            var Farm = loggedData.FarmId == null ? "No Farm" : dictNames[loggedData.FarmId.Value];
                            var Field = loggedData.FieldId == null ? "No Field" : dictNames[loggedData.FieldId.Value];

                            //Get start/end times
                            var startTime = loggedData.TimeScopes.Where(t => (t.DateContext == DateContextEnum.ActualStart)).FirstOrDefault()?.TimeStamp1;
                            var endTime = loggedData.TimeScopes.Where(t => (t.DateContext == DateContextEnum.ActualEnd)).FirstOrDefault()?.TimeStamp1;

                            // Only the date part is kept, so two ops on the same day with the same
                            // names and type differ at most in the hours suffix.
                            var opReportingDate = startTime is null ? "Unknown" : startTime.Value.ToString("yyyy-MM-dd");

                            //Get difference
                            var diff = startTime != null && endTime != null ? endTime.Value.Subtract(startTime.Value) : new TimeSpan(0);

                            //Get some attributes
                            var opString = $"{opReportingDate}_{Grower}_{Farm}_{Field}_{op.OperationType.ToString()}";

                            // Only the first op of each logged data sets the previous times and
                            // type, so every later op is compared with that first one. Two null
                            // starts and two null ends also compare equal, so such repeats are skipped.
                            if (recCount == 1) { previousStart = startTime; previousEnd = endTime; previousType = op.OperationType; }
                            //For dups - skip - if start time, end time and operation type are same as previous ignore the record (fix for sample card that has multiple identical ops)
                            if (recCount > 1 && startTime == previousStart && endTime == previousEnd && op.OperationType == previousType) { continue; }
                            // When either time is missing the span is zero and the suffix reads "
                            // (0hr)".
                            opString += " (" + Math.Round(diff.TotalHours, 2).ToString() + "hr)";

                            //Add to list
                            opStrings.Add(new(opString, op));
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        // Rethrowing keeps the original stack trace and ends the enumeration for
                        // the caller.
                        throw;
                    }

                    foreach (var entry in opStrings)
                    {
                        yield return (entry.Item1, entry.Item2);
                    }
                }
            }
        }


        /// <summary>
        /// When the type's namespace starts with neither "System" nor the ADAPT data model
        /// namespace, it moves one step up to the base type and converts element to it through the
        /// ref parameter; otherwise both come back unchanged. A type with no namespace makes
        /// StartsWith throw NullReferenceException.
        /// </summary>
        private static Type checkType(ref object element, Type type)
        {
            if (!(type.Namespace.StartsWith("System") || type.Namespace.StartsWith("AgGateway.ADAPT.ApplicationDataModel")))//Exclude Representation value
            {
                type = type.BaseType;
                element = Convert.ChangeType(element, type);
            }
            return type;
        }

        private static string getExportDirectory(string exportPath)
        {
            // Only an exactly empty string takes the fixed default path; null is returned
            // unchanged.
            return exportPath == string.Empty ? @"C:\newfile.zip" : exportPath;
        }
    }
}
