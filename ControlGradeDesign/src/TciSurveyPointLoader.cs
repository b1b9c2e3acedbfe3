using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using MapLib;
using VelroRa.HelperCode;

namespace ControlGradeDesign
{
    /// <summary>
    /// Reads the surveyed elevation points kept in a TCI project: the elevation list and the points
    /// still being collected, each as a points store tagged with its name, in the project's UTM
    /// zone.
    /// </summary>
    public static class TciSurveyPointLoader
    {
        /// <summary>
        /// Null when the file is not a TCI project; an empty list when it holds no survey points.
        /// </summary>
        public static List<PointsStore> LoadPoints(string filename)
        {
            TordaraDocumentInfo info = TordaraRead.ReadTordaraDocumentInfoSection(filename, out string readDocInfoError);
            if (readDocInfoError.Length > 0 || info == null || info.FormatName != "PCT LorvaLio Image" || string.IsNullOrEmpty(info.CustomXml))
            {
                return null;
            }

            // As in TciReader, renaming the root element loads the XML as the V2 type.
            var project = FileIoHelpers.DeserializeFromString<LorvaLioProjectVariablesV2_JustWhatsSerialised>(
                info.CustomXml.Replace("LorvaLioProjectVariables", "LorvaLioProjectVariablesV2"));

            var result = new List<PointsStore>();
            add(result, project.ElevationList, "Elevations", project);
            add(result, project.ElevationPointsBeingCollected, "Points Being Collected", project);
            return result;
        }

        private static void add(List<PointsStore> result, IEnumerable<XYZPoint> points, string tag, LorvaLioProjectVariablesV2_JustWhatsSerialised project)
        {
            if (points == null || !points.Any())
            {
                return;
            }
            var store = new PointsStore { Tag = tag, UTMZone = project.UtmZone, UTMNS = project.UtmNS };
            foreach (var point in points)
            {
                store.AddPoint(point);
            }
            result.Add(store);
        }
    }
}
