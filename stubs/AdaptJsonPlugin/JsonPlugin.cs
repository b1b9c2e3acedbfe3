// Stand-in for the ADAPT data-card plugins (the display makers' plugin assemblies, which this build
// cannot have), written for this project. It reads and writes the ADAPT data model as JSON: a card is a
// folder holding one or more *.adapt.json files, each one ApplicationDataModel as Newtonsoft.Json writes
// it, with enums by name and each operation's spatial records stored in it as "SpatialRecords" (points
// {"X": longitude, "Y": latitude, "Z": height}). The build copies it into the ADAPT folder beside the program.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Model = AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel;
using Point = AgGateway.ADAPT.ApplicationDataModel.Shapes.Point;

namespace AdaptJsonPlugin
{
    public class JsonPlugin : IPlugin
    {
        const string FILE_PATTERN = "*.adapt.json";
        static readonly JsonSerializerSettings SETTINGS = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter(), new OperationDataConverter() }
        };

        public string Name => "ADAPT JSON";

        public bool IsDataCardSupported(string dataPath) =>
            Directory.Exists(dataPath) && Directory.EnumerateFiles(dataPath, FILE_PATTERN, SearchOption.AllDirectories).Any();

        public IList<Model> Import(string dataPath) =>
            Directory.GetFiles(dataPath, FILE_PATTERN, SearchOption.AllDirectories)
                .Select(f => JsonConvert.DeserializeObject<Model>(File.ReadAllText(f), SETTINGS)).ToList();

        public void Export(Model dataModel, string exportPath)
        {
            Directory.CreateDirectory(exportPath);
            File.WriteAllText(Path.Combine(exportPath, "ApplicationDataModel.adapt.json"), JsonConvert.SerializeObject(dataModel, SETTINGS));
        }

        /// <summary>An operation's records are kept in the file, so GetSpatialRecords yields the records read.</summary>
        class OperationDataConverter : JsonConverter<OperationData>
        {
            public override void WriteJson(JsonWriter writer, OperationData value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName(nameof(OperationData.OperationType));
                serializer.Serialize(writer, value.OperationType);
                if (value.GetSpatialRecords != null)
                {
                    writer.WritePropertyName("SpatialRecords");
                    serializer.Serialize(writer, value.GetSpatialRecords().ToList());
                }
                writer.WriteEndObject();
            }

            public override OperationData ReadJson(JsonReader reader, System.Type objectType, OperationData existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var json = JObject.Load(reader);
                var records = (json["SpatialRecords"] as JArray)?
                    .Select(r => new SpatialRecord { Geometry = r["Geometry"]?.ToObject<Point>(serializer) }).ToList();
                return new OperationData
                {
                    OperationType = json[nameof(OperationData.OperationType)]?.ToObject<OperationTypeEnum>(serializer) ?? OperationTypeEnum.Unknown,
                    GetSpatialRecords = records == null ? null : () => records
                };
            }
        }
    }
}
