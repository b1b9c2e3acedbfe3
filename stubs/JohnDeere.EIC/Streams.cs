// Stand-in for the in-cab display data SDK (JohnDeere.EIC) written for this project: the data streams,
// the card model and the model factories. NOT the device format: Export writes each stream, with the
// objects it holds, as a JSON file into the card's data folder (GS2: <path>\RCD, or the path itself when
// it is an RCD folder; GS3: <root>\<profile>\RCD), and the card model reads those files back. Folders
// written by a display are not read, and a display cannot read what is written here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Displays.Common;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl;
using JohnDeere.EIC.ModelsImpl.DataModels;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace JohnDeere.EIC.Models.RCD
{
    public class RcdCardModel
    {
        readonly string _folder;
        List<IRcdStream> _streams;

        internal RcdCardModel(string folder)
        {
            _folder = folder;
            Refresh();
        }

        public ISetupStream SetupStream { get; private set; }

        /// <summary>Every stream in the card's data folder except the setup stream.</summary>
        public IList<IRcdStream> GetAllStreams() => _streams;

        /// <summary>The same stream instances as GetAllStreams: all of them can be imported.</summary>
        public IList<IRcdStream> GetAllImportableStreams() => _streams;

        public void Refresh()
        {
            var streams = CardStore.Load(_folder);
            SetupStream = streams.OfType<ISetupStream>().FirstOrDefault();
            _streams = streams.Where(s => !(s is ISetupStream)).Cast<IRcdStream>().ToList();
        }
    }
}

namespace JohnDeere.EIC.ModelsImpl
{
    abstract class RcdStream : IRcdStream
    {
        readonly Guid _id = Guid.NewGuid();
        [NonSerialized] internal string Folder;

        public abstract TargetStreamType Type { get; }
        public ISetup Setup { get; set; }
        internal virtual string FileName => $"{Type}_{_id:N}.json";

        public void Export() => CardStore.Save(this);

        /// <summary>The stream's content is read with the card model, so there is nothing left to read.</summary>
        public void Import()
        {
        }

        public void Release()
        {
        }

        public void Dispose()
        {
        }
    }

    class SetupStream : RcdStream, ISetupStream
    {
        public override TargetStreamType Type => TargetStreamType.Setup;
        internal override string FileName => "Setup.json";
    }

    class FieldFlagStream : RcdStream, IFieldFlagStream
    {
        public override TargetStreamType Type => TargetStreamType.FlagStream;
        public IField Field { get; set; }
        public string Alias { get; set; }
        public IList<IFlag> Flags { get; set; }
        public IList<IFlagSessionLayer> FlagSessionLayers { get; } = new List<IFlagSessionLayer>();
    }

    class FieldImportExportStream : RcdStream, IFieldImportExportStream
    {
        public override TargetStreamType Type => TargetStreamType.GuidancePatternExportStream;
        public IField Field { get; set; }
        public IList<IABLine> ABLines { get; set; } = new List<IABLine>();
        public IList<ICircleTrack> CircleTracks { get; } = new List<ICircleTrack>();
        public IList<ICurvedTrackLine> CurvedTrackLines { get; set; } = new List<ICurvedTrackLine>();
        public IBoundary Boundary { get; set; }
        public IList<IReferenceLayer> ReferenceLayers { get; set; } = new List<IReferenceLayer>();
    }

    class FieldABCurveStream : RcdStream, IFieldABCurveStream
    {
        public override TargetStreamType Type => TargetStreamType.ABCurveStream;
        public IField Field { get; set; }
        public IList<IABCurve> ABCurves { get; set; } = new List<IABCurve>();
    }

    class SurfaceWaterManagementStream : RcdStream, ISurfaceWaterManagementStream
    {
        public override TargetStreamType Type => TargetStreamType.SurfaceWaterManagementStream;
        public IField Field { get; set; }
        public IDitchTrack DitchTrack { get; set; }
        public ILeveeTrack LeveeTrack { get; set; }
        public IList<IDitchData> DitchData { get; } = new List<IDitchData>();
        public IList<IDrainDesign> DrainDesign { get; } = new List<IDrainDesign>();
        public object BenchmarkElevationData { get; set; }
        public ISurveyData SurveyData { get; set; }
    }

    class LogStream : RcdStream, ILogStream
    {
        public override TargetStreamType Type => TargetStreamType.LoggedDataStream;
        public IField Field { get; set; }
        public string Alias { get; set; }
        public IList<ILogChannel> Channels { get; } = new List<ILogChannel>();
    }

    /// <summary>Writes and reads streams as JSON: all fields of the stand-in's own types, nothing else.</summary>
    static class CardStore
    {
        static readonly JsonSerializerSettings SETTINGS = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ContractResolver = new FieldResolver(),
            SerializationBinder = new Binder(),
            Converters = { new BitmapConverter() },
            Formatting = Formatting.Indented
        };

        internal static void Save(RcdStream stream)
        {
            Directory.CreateDirectory(stream.Folder);
            File.WriteAllText(Path.Combine(stream.Folder, stream.FileName), JsonConvert.SerializeObject(stream, typeof(RcdStream), SETTINGS));
        }

        internal static List<RcdStream> Load(string folder)
        {
            var streams = new List<RcdStream>();
            if (!Directory.Exists(folder))
                return streams;
            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var stream = JsonConvert.DeserializeObject<RcdStream>(File.ReadAllText(file), SETTINGS);
                stream.Folder = folder;
                streams.Add(stream);
            }
            return streams;
        }

        class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (var type = objectType; type != null && type != typeof(object); type = type.BaseType)
                    members.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsNotSerialized));
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // An auto-property's backing field is named after the property.
                if (member.Name.StartsWith("<", StringComparison.Ordinal) && member.Name.EndsWith(">k__BackingField", StringComparison.Ordinal))
                    property.PropertyName = member.Name.Substring(1, member.Name.Length - "<>k__BackingField".Length);
                property.ValueProvider = new ReflectionValueProvider(member);
                property.Readable = true;
                property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (objectType.Assembly == typeof(CardStore).Assembly)
                    contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                return contract;
            }
        }

        // Only the stand-in's own types, and lists and arrays of them, may be named in a file.
        class Binder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var ours = typeof(CardStore).Assembly;
                if (assemblyName != ours.GetName().Name && assemblyName != "mscorlib")
                    throw new JsonSerializationException($"Type '{typeName}, {assemblyName}' is not allowed in card data.");
                var type = base.BindToType(assemblyName, typeName);
                if (!allowed(type, ours))
                    throw new JsonSerializationException($"Type '{typeName}' is not allowed in card data.");
                return type;
            }

            static bool allowed(Type type, Assembly ours) =>
                type.Assembly == ours
                || type.IsPrimitive || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime)
                || (type.IsArray && allowed(type.GetElementType(), ours))
                || (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                    && type.GetGenericArguments().All(t => allowed(t, ours)));
        }

        class BitmapConverter : JsonConverter<Bitmap>
        {
            public override void WriteJson(JsonWriter writer, Bitmap value, JsonSerializer serializer)
            {
                using (var png = new MemoryStream())
                {
                    value.Save(png, ImageFormat.Png);
                    writer.WriteValue(png.ToArray());
                }
            }

            public override Bitmap ReadJson(JsonReader reader, Type objectType, Bitmap existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var bytes = Convert.FromBase64String((string)reader.Value);
                using (var png = new MemoryStream(bytes))
                using (var image = new Bitmap(png))
                    return new Bitmap(image);
            }
        }
    }
}

namespace JohnDeere.EIC.ModelsImpl.Factories
{
    public abstract class RcdModelFactory
    {
        ISetup _setup;

        private protected RcdModelFactory(string dataFolder)
        {
            DataFolder = dataFolder;
        }

        internal string DataFolder { get; set; }

        public RcdCardModel CreateCardModel() => new RcdCardModel(DataFolder);

        // Streams are written to this factory's data folder and refer to the setup made last.
        T stream<T>(T stream) where T : RcdStream
        {
            stream.Folder = DataFolder;
            stream.Setup = _setup;
            return stream;
        }

        public ISetupStream CreateSetupStream() => stream(new SetupStream());

        /// <summary>A new setup; streams made afterwards by this factory refer to it.</summary>
        public ISetup CreateSetup() => _setup = new Setup();

        public IClient CreateClient(string name) => new Client { Name = name };
        public IFarm CreateFarm(string name, IClient client) => new Farm { Name = name, Client = client };
        public IField CreateField(string name, IFarm farm, VariableNumber area) => new Field { Name = name, Farm = farm, Area = area };

        public IList<IMachineType> CreateOutOfBoxMachineTypes() =>
            Enum.GetValues(typeof(MachineType)).Cast<MachineType>().Select(CreateOutOfBoxMachineType).ToList();
        public IMachineType CreateOutOfBoxMachineType(MachineType type) => new MachineTypeItem { Type = type };
        public IMachine CreateMachine(string name, string id, IMachineType type) => new Equipment { Name = name, Id = id, EquipmentType = type };

        public IList<IImplementType> CreateOutOfBoxImplementTypes() =>
            Enum.GetValues(typeof(ImplementType)).Cast<ImplementType>().Select(CreateOutOfBoxImplementType).ToList();
        public IImplementType CreateOutOfBoxImplementType(ImplementType type) => new ImplementTypeItem { Type = type };
        public IImplement CreateImplement(string name, string id, IImplementType type) => new Equipment { Name = name, Id = id, EquipmentType = type };

        /// <summary>The rectangle spanned by the two latitudes and the two longitudes, in either order.</summary>
        public IMBR CreateMBR(string latitudeUnit, string longitudeUnit, double latitude1, double latitude2, double longitude1, double longitude2) =>
            new Mbr { South = Math.Min(latitude1, latitude2), North = Math.Max(latitude1, latitude2), West = Math.Min(longitude1, longitude2), East = Math.Max(longitude1, longitude2) };

        public ISpatialPoint CreateSpatialPoint(double longitude, double latitude) => new SpatialPoint { Longitude = degrees("vrLongitude", longitude), Latitude = degrees("vrLatitude", latitude) };
        public IAPoint CreateAPoint(double longitude, double latitude) => new ABPoint { Longitude = longitude, Latitude = latitude };
        public IBPoint CreateBPoint(double longitude, double latitude) => new ABPoint { Longitude = longitude, Latitude = latitude };
        public ITramLineAttribute CreateTramLineAttribute(int tramOffset, int tramSpacing) => new TramLineAttribute { TramOffset = tramOffset, TramSpacing = tramSpacing };

        static VariableNumber degrees(string representation, double value) =>
            new VariableNumber(representation, new BaseNumber(value, UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]));

        public IFlag CreateFlag(string name) => new Flag { Name = name };
        public IFlagSessionLayer CreateFlagSessionLayer(Guid fieldId, IMBR mbr) => new FlagSessionLayer { FieldID = fieldId, MBR = mbr };
        public IFieldFlagStream CreateFieldFlagStream(IField field, IList<IFlag> flags) => stream(new FieldFlagStream { Field = field, Flags = flags });

        public IFieldImportExportStream CreateFieldImportExportStream(IField field) => stream(new FieldImportExportStream { Field = field });
        public IFieldImportExportStream CreateFieldExportStream(IField field) => stream(new FieldImportExportStream { Field = field });
        public IReferenceLayer CreateReferenceLayer(string name, Guid fieldId, IMBR mbr) => new ReferenceLayer { Name = name, FieldID = fieldId, MBR = mbr };

        public IABLine CreateABLine(string name, IAPoint aPoint, IBPoint bPoint, DefinedTypeValue signalType, VariableNumber heading, VariableNumber eastShift, VariableNumber northShift) =>
            new ABLine { Name = name, APoint = aPoint, BPoint = bPoint, SignalType = signalType, Heading = heading, EastShiftComponent = eastShift, NorthShiftComponent = northShift };

        public IABLineSpatialProjection CreateABLineSpatialProjection(VariableNumber distanceZone, ProjectionType projectionType) =>
            new ABLineSpatialProjection { DistanceZone = distanceZone, ProjectionType = projectionType };

        public ICurvedTrackLine CreateCurvedTrackLine(IMBR mbr, ISpatialPoint refPoint, VariableNumber eastShift, VariableNumber northShift, string name) =>
            new CurvedTrackLine { Mbr = mbr, RefPoint = refPoint, EastShiftComponent = eastShift, NorthShiftComponent = northShift, Name = name };

        public IFieldABCurveStream CreateFieldABCurveStream(IField field) => stream(new FieldABCurveStream { Field = field });

        public IABCurve CreateABCurve(string name, ISpatialPoint aPoint, ISpatialPoint bPoint, IMBR mbr, VariableNumber heading, VariableNumber eastShift, VariableNumber northShift) =>
            new ABCurve { Name = name, APoint = aPoint, BPoint = bPoint, Mbr = mbr, Heading = heading, EastShiftComponent = eastShift, NorthShiftComponent = northShift };

        public ISurfaceWaterManagementStream CreateSurfaceWaterManagementStream(IField field) => stream(new SurfaceWaterManagementStream { Field = field });
        public IDitchTrack CreateDitchTrack(IMBR mbr, ISpatialPoint refPoint) => new DitchTrack { Mbr = mbr, RefPoint = refPoint };
        public ILeveeTrack CreateLeveeTrack(IMBR mbr, ISpatialPoint refPoint) => new LeveeTrack { Mbr = mbr, RefPoint = refPoint };

        public IDitchTrackData CreateDitchTrackData(string name, ISpatialPoint aPoint, ISpatialPoint bPoint, IMBR mbr, VariableNumber heading, VariableNumber eastShift, VariableNumber northShift) =>
            trackData(name, aPoint, bPoint, mbr, heading, eastShift, northShift);

        public ILeveeTrackData CreateLeveeTrackData(string name, ISpatialPoint aPoint, ISpatialPoint bPoint, IMBR mbr, VariableNumber heading, VariableNumber eastShift, VariableNumber northShift) =>
            trackData(name, aPoint, bPoint, mbr, heading, eastShift, northShift);

        static SwmTrackData trackData(string name, ISpatialPoint aPoint, ISpatialPoint bPoint, IMBR mbr, VariableNumber heading, VariableNumber eastShift, VariableNumber northShift) =>
            new SwmTrackData { Name = name, APoint = aPoint, BPoint = bPoint, Mbr = mbr, Heading = heading, EastShiftComponent = eastShift, NorthShiftComponent = northShift };

        public IDitchData CreateDitchData(IMBR mbr, Guid trackId) => new DitchData { Mbr = mbr, DitchTrackID = trackId };

        public IDrainDesign CreateDrainDesign(IMBR mbr, DefinedTypeValue drainType, VariableNumber equipmentWidth, VariableNumber cutVolume, IDitchData ditchData, Guid trackId) =>
            new DrainDesignType
            {
                Mbr = mbr, DrainType = drainType, EquipmentWidth = equipmentWidth, CutVolume = cutVolume,
                DitchDataID = ditchData.ID, DitchTrackDataSetID = ditchData.DitchTrackDataSetID, DitchTrackID = trackId
            };
    }

    public class GS2ModelFactory : RcdModelFactory
    {
        GS2ModelFactory(string dataFolder) : base(dataFolder)
        {
        }

        /// <summary>The card's data folder is path\RCD, or path itself when it is an RCD folder. The flags are not used here.</summary>
        public static GS2ModelFactory Create(string path, Guid hostId, bool flag1, bool flag2) =>
            new GS2ModelFactory(string.Equals(Path.GetFileName(path.TrimEnd('\\', '/')), "RCD", StringComparison.OrdinalIgnoreCase) ? path : Path.Combine(path, "RCD"));
    }

    public class GS3ModelFactory : RcdModelFactory
    {
        readonly string _root;

        GS3ModelFactory(string root) : base(Path.Combine(root, "RCD"))
        {
            _root = root;
            if (Directory.Exists(root))
                AvailableProfiles = Directory.GetDirectories(root).Where(d => Directory.Exists(Path.Combine(d, "RCD"))).Select(Path.GetFileName).ToList();
        }

        /// <summary>Profiles are the folders of the card root that hold an RCD folder.</summary>
        public IList<string> AvailableProfiles { get; } = new List<string>();

        /// <summary>The flags are not used here.</summary>
        public static GS3ModelFactory Create(string root, Guid hostId, bool flag1, bool flag2) => new GS3ModelFactory(root);

        /// <summary>Adds the profile and makes it the selected one.</summary>
        public void CreateProfile(string profile)
        {
            AvailableProfiles.Add(profile);
            SelectProfile(profile, false);
        }

        /// <summary>Streams are then read from and written to root\profile\RCD. The flag is not used here.</summary>
        public void SelectProfile(string profile, bool flag)
        {
            DataFolder = Path.Combine(_root, profile, "RCD");
        }
    }
}
