using System.IO;
using CommonLib.HelperCode;
using Newtonsoft.Json.Linq;

namespace ControlGradeDesign
{
    /// <summary>
    /// Settings kept per job: one JSON file per settings name in the job's folder under the
    /// global settings folder (the folder itself for an empty job name).
    /// </summary>
    public static class PerJobSaveAndRestore
    {
        public static string GetPerJobSettingsFilePath(string jobName, string settingsName)
        {
            return Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, jobName ?? string.Empty, settingsName + ".json");
        }
    }

    /// <summary>
    /// Reads remembered folders from a per-job settings file (a JSON object of names and paths).
    /// </summary>
    public static class FilterData
    {
        /// <summary>
        /// False, leaving <paramref name="initialDirectory"/> as it was, when the file cannot be read
        /// or holds no such name.
        /// </summary>
        public static bool TryGetInitialDirectory(string settingsFilePath, string name, ref string initialDirectory)
        {
            try
            {
                var value = JObject.Parse(File.ReadAllText(settingsFilePath))[name]?.ToString();
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                initialDirectory = value;
                return true;
            }
            catch (System.Exception ex) when (ex is IOException || ex is Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }
    }
}
