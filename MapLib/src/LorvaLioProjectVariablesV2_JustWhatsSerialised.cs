/*
 * Holds the project state that is written into and read back from a project file and raises
 * property-change notifications when values or watched collections change. This state covers
 * selection names, UTM zone, GPS offsets, boundaries, drains, contours, regions and surface raster
 * layers. Save serialises the object to XML, renames the root, keeps only three raster layer
 * kinds, works out byte offsets for each layer's bitmask and data, and writes it all through
 * TordaraWrite, keeping a .backup copy until the new file reads back without error.
 * LoadTestingOnly reverses this: it decodes and renames the XML, deserialises it, falls back to
 * the old LorvaLioProjectVariables format through CopyFrom when no version is present, then
 * attaches raster layers and tidies UTM zones and duplicate point labels. Collection setters move
 * CollectionChanged handlers from the old collection to the new one, so edits inside a collection
 * are reported as a change of the property itself.
 */
using CommonLib;
using CommonLib.Comms;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using Newtonsoft.Json;
using NGettext.Wpf;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using ControlOverlays.Models;

namespace MapLib
{
    /// <summary>
    /// The XmlRoot name is the text that Save's string Replace turns into the older root name and
    /// that LoadTestingOnly turns back, so both replacements depend on it.
    /// </summary>
    [Serializable, XmlRoot("LorvaLioProjectVariablesV2")]
    public class LorvaLioProjectVariablesV2_JustWhatsSerialised : NotifyPropertyChanged, ICacheable
    {
        private string _versionNumber;

        /// <summary>
        /// LoadTestingOnly treats a null VersionNumber after deserialising as the old file format,
        /// and the exact text 2.0 selects the older Unicode decoder.
        /// </summary>
        public string VersionNumber
        {
            get => _versionNumber;
            set => setValue(ref _versionNumber, value);
        }

        private string _selectedGrower = string.Empty;
        public string SelectedGrower { get => _selectedGrower; set => setValue(ref _selectedGrower, value); }

        private string _selectedFarm = string.Empty;
        public string SelectedFarm { get => _selectedFarm; set => setValue(ref _selectedFarm, value); }

        private string _selectedField = string.Empty;
        public string SelectedField { get => _selectedField; set => setValue(ref _selectedField, value); }


        /// <summary>
        /// LoadTestingOnly sets this to null after every load, so nested boundary lists read from a
        /// file never survive loading.
        /// </summary>
        public virtual List<List<List<Point>>> FieldBoundaries { get; set; }

        public virtual ObservableCollection<XYZPoint> ElevationList { get; set; }

        /// <summary>
        /// Text form of ElevationList used for serialisation; the setter builds a new
        /// ObservableCollection and replaces the existing one rather than filling it.
        /// </summary>
        public string ElevationListString
        {
            get => ElevationList.XYZPointsToString();
            set => ElevationList = value.StringToXYZPoints().ToObservable();
        }

        protected ObservableCollection<XYZPoint> _elevationPointsBeingCollected = new ObservableCollection<XYZPoint>();
        public virtual ObservableCollection<XYZPoint> ElevationPointsBeingCollected
        {
            get;
            set;
        }

        private int _utmZone = -1;

        /// <summary>
        /// Values outside 1 to 60 are stored as -1, the same as the unset default; for example 61
        /// and 0 both become -1, while 33 is kept.
        /// </summary>
        public int UtmZone
        {
            get => _utmZone;
            set
            {
                if (value > 60 || value <= 0)
                    value = -1;
                setValue(ref _utmZone, value);
            }
        }

        private string _utmNS = "S";
        /// <summary>
        /// LoadTestingOnly joins this with UtmZone into keys such as 55S when comparing the
        /// project's zone with each raster layer's zone.
        /// </summary>
        public string UtmNS { get => _utmNS; set => setValue(ref _utmNS, value); }
        
        private double _surfacingDrainExtension = 20; // default of 20 metres
        public double SurfacingDrainExtension { get => _surfacingDrainExtension; set => setValue(ref _surfacingDrainExtension, value); }

        private ObservableCollection<PointLabel> _pointLabels;
        /// <summary>
        /// The handler is removed from the outgoing collection before the swap and added to the
        /// incoming one, so only the current collection raises PointLabels notifications; null is
        /// allowed on either side.
        /// </summary>
        public ObservableCollection<PointLabel> PointLabels
        {
            get => _pointLabels;
            set
            {
                if (_pointLabels is not null)
                    _pointLabels.CollectionChanged -= pointLabelsCollectionChanged;
                setValue(ref _pointLabels, value);
                if (_pointLabels is not null)
                    _pointLabels.CollectionChanged += pointLabelsCollectionChanged;
            }
        }

        private ObservableCollection<LineworkPath> _linework;
        public ObservableCollection<LineworkPath> Linework { get => _linework; set => setValue(ref _linework, value); }

        private double? _gpsBackaltYOffset;
        public double? GpsBackaltYOffset
        {
            get => _gpsBackaltYOffset;
            set => setValue(ref _gpsBackaltYOffset, value);
        }

        /// <summary>
        /// Plain auto-property with no setValue call, so setting it here raises no change
        /// notification.
        /// </summary>
        public virtual double VerticalNudge { get; set; }

        private double _surfacingSearchDistanceElevation = DEFAULT_SURFACING_SEARCH_DISTANCE;

        /// <summary>
        /// Negative values are ignored and the old value stays; for example setting -5 leaves the
        /// default of 50 in place.
        /// </summary>
        public double SurfacingSearchDistanceElevation
        {
            get { return _surfacingSearchDistanceElevation; }
            set
            {
                if (value >= 0)
                    setValue(ref _surfacingSearchDistanceElevation, value);
            }
        }
        public static readonly double DEFAULT_SURFACING_SEARCH_DISTANCE = 50;

        private double _guideDirection;
        /// <summary>
        /// 0 is along the direction of travel, - is left, + is right 
        /// </summary>
        public double GuideDirection { get => _guideDirection; set => setValue(ref _guideDirection, value); }

        private ObservableCollection<BoundaryLine> _boundaries = new ObservableCollection<BoundaryLine>();
        public ObservableCollection<BoundaryLine> Boundaries
        {
            get => _boundaries;
            // The setter filters each incoming line's points with IsRightForSurfacing(true) and
            // replaces that line's Points with a new collection, so the caller's objects are
            // changed before storing. Despite its name, oldValue holds the incoming collection, so
            // the lambda below is attached to the new value.
            set
            {
                ObservableCollection<BoundaryLine> oldValue;
                for (var i = 0; i < value?.Count; i++)
                {
                    value[i].Points = value[i].Points.Where(p => p.IsRightForSurfacing(true)).ToObservable();
                }
                oldValue = value;
                if (_boundaries != null)
                {
                    _boundaries.CollectionChanged -= boundaries_CollectionChanged;
                }
                // The CollectionChanged handler is added only when the value really changed and is
                // not null. The lambda is never removed by the -= boundaries_CollectionChanged above, so a collection set
                // here more than once keeps extra handlers.
                if (setValue(ref _boundaries, value) && oldValue != null)
                {
                    oldValue.CollectionChanged += (sender, e2) =>
                    {
                        onPropertyChanged(nameof(Boundaries));
                    };
                }
            }
        }

        private void boundaries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e2)
        {
            onPropertyChanged(nameof(Boundaries));
        }

        private ObservableCollection<BoundaryLine> _boundariesBeingCollected;
        /// <summary>
        /// Same handler swap as PointLabels: the handler leaves the outgoing collection and joins
        /// the incoming one, so only the collection now held reports changes.
        /// </summary>
        public ObservableCollection<BoundaryLine> BoundariesBeingCollected
        {
            get { return _boundariesBeingCollected; }
            set
            {
                if (BoundariesBeingCollected != null)
                {
                    BoundariesBeingCollected.CollectionChanged -= boundariesBeingCollected_CollectionChanged;
                }
                setValue(ref _boundariesBeingCollected, value, nameof(BoundariesBeingCollected));
                if (BoundariesBeingCollected != null)
                {
                    BoundariesBeingCollected.CollectionChanged += boundariesBeingCollected_CollectionChanged;
                }
            }
        }

        private ObservableCollection<DrainLine> _drains = new ObservableCollection<DrainLine>();
        /// <summary>
        /// AnyDrainBattersLocked has no backing field, and changing ForceBatters on a drain already
        /// in the collection raises no CollectionChanged, so callers use this method to make
        /// bindings re-read it.
        /// </summary>
        public void RefreshAnyDrainBattersLocked() { onPropertyChanged(nameof(AnyDrainBattersLocked)); }
        [XmlIgnore]
        public bool AnyDrainBattersLocked
        {
            get
            {
                if (Drains == null) return false;
                return Drains.Any(d => d.ForceBatters);
            }
        }

        /// <summary>
        /// Excluded from XML; drains are persisted as JSON through DrainsAndAutodrainString and as
        /// output-only text through DrainsString.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<DrainLine> Drains
        {
            get => _drains;
            // Each drain's points are filtered with IsRightForSurfacing() before storing, which
            // replaces Points on the caller's objects. As in Boundaries, oldValue holds the
            // incoming collection, and its lambda raises both Drains and AnyDrainBattersLocked.
            set
            {
                ObservableCollection<DrainLine> oldValue;
                for (var i = 0; i < value?.Count; i++)
                {
                    value[i].Points = value[i].Points.Where(p => p.IsRightForSurfacing()).ToObservable();
                }
                oldValue = value;
                if (_drains != null)
                {
                    _drains.CollectionChanged -= drains_CollectionChanged;
                }
                if (setValue(ref _drains, value) && oldValue != null)
                {
                    oldValue.CollectionChanged += (sender, e2) =>
                    {
                        onPropertyChanged(nameof(Drains));
                        onPropertyChanged(nameof(AnyDrainBattersLocked));
                    };
                }
            }
        }

        private void drains_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e2)
        {
            onPropertyChanged(nameof(Drains));
            onPropertyChanged(nameof(AnyDrainBattersLocked));
        }

        // I think the better name may be AutodrainString, but that conflicts with the current name for the Drains
        // Note: because of setting the default in the class, the deserialize can stick a null value in place of
        // the default.
        public string DrainsAndAutodrainString
        {
            // Gives a JSON array of the drains, or the JSON text null when Drains is null.
            get => JsonConvert.SerializeObject(Drains?.ToList());
            set
            {
                // Assignment goes through the Drains setter, so loaded drains get the same point
                // filtering. Any exception from parsing or from that setter is swallowed and
                // leaves Drains as it was. A JSON null sets Drains to null.
                try
                {
                    var p1 = JsonConvert.DeserializeObject<IEnumerable<DrainLine>>(value);
                    Drains = p1 == null ? null : new ObservableCollection<DrainLine>(p1);
                }
                catch (Exception)
                {
                }
            }
        }


        public string DrainsString
        {
            // The setter discards its input, so reading a file never restores drains from this
            // element; they come back only through DrainsAndAutodrainString.
            get => LorvaLioProjectVariables.DrainsToString(Drains);
            set { }
        }

        private ContourCollection _contourCollection = new ContourCollection();

        public ContourCollection ContourCollection 
        {
            get => _contourCollection;
            set => setValue(ref _contourCollection, value);
        }

        [XmlElement("Contours")]
        public ContoursInfo ObsoleteContours 
        {
            get => ContourCollection?.GetContoursInfo();
            set
            {
                var cc = new ContourCollection(value);
                if (ContourCollection?.Contours == null || ContourCollection?.Contours?.Count < cc.Contours.Count)
                    ContourCollection = cc;
            }
        }

        /// <summary>
        /// LoadTestingOnly sets this to null for old-format files that have contour lines, and
        /// CopyFrom rebuilds it from old regions.
        /// </summary>
        public virtual ObservableCollection<PolyRegion> PolyRegions { get; set; }

        private ObservableCollection<DrainLine> _drainsBeingCollected;
        /// <summary>
        /// Same handler swap as the other being-collected lists, raising DrainsBeingCollected when
        /// the held collection's contents change.
        /// </summary>
        public virtual ObservableCollection<DrainLine> DrainsBeingCollected
        {
            get { return _drainsBeingCollected; }
            set
            {
                if (DrainsBeingCollected != null)
                {
                    DrainsBeingCollected.CollectionChanged -= drainsBeingCollected_CollectionChanged;
                }
                setValue(ref _drainsBeingCollected, value);
                if(DrainsBeingCollected != null)
                {
                    DrainsBeingCollected.CollectionChanged += drainsBeingCollected_CollectionChanged;
                }
            }
        }

        private double _cutFillRatio;

        [Cache(1d, int.MaxValue)]
        public double CutFillRatio
        {
            get { return _cutFillRatio; }
            set
            {
                if (value == 0)
                    value = .01;
                setValue(ref _cutFillRatio, value);
            }
        }

        private double _maxCutDepth;

        [Cache(1d, int.MaxValue)]
        public double MaxCutDepth
        {
            get => _maxCutDepth;
            set { setValue(ref _maxCutDepth, value); }
        }


        private double _importVolume;

        [Cache]
        public double ImportVolume
        {
            get => _importVolume;
            set => setValue(ref _importVolume, value);
        }

        private double _xOffset; // GPS receiver distance to cutting head in drivers seat direction
        /// <summary>
        /// GPSManager.Config is updated only when setValue returns true, so setting the same value
        /// again leaves Config untouched. XmlSerializer also uses this setter, so loading a project
        /// pushes the offset into the shared GPS config.
        /// </summary>
        public double XOffset
        {
            get
            {
                return _xOffset;
            }
            set
            {
                if (setValue(ref _xOffset, value))
                {
                    // Needs to be kept in sync with value used for display snail
                    GPSManager.Config.XOffset = value;
                }
            }
        }

        private double _yOffset;         // GPS receiver distance to cutting head along the boom
        /// <summary>
        /// Same as XOffset: a changed value is copied to GPSManager.Config, including when a
        /// project is deserialised.
        /// </summary>
        public double YOffset
        {
            get
            {
                return _yOffset;
            }
            set
            {
                if (setValue(ref _yOffset, value))
                {
                    // Needs to be kept in sync with value used for display snail
                    GPSManager.Config.YOffset = value;
                }
            }
        }

        private double _gps1OffsetNudge;
        public double Gps1OffsetNudge
        {
            get => _gps1OffsetNudge;
            set => setValue(ref _gps1OffsetNudge, value);
        }
        public virtual double Gps1Offset { get; set; } // Above the cutting blade, transposed where screen auguring/cutting occurs


        double _gps1OffsetForCollection = double.NaN;
        public double Gps1OffsetForCollection { get => double.NaN; set => setValue(ref _gps1OffsetForCollection, value); }
        double _gps1OffsetForImplementation = double.NaN;
        public double Gps1OffsetForImplementation { get => _gps1OffsetForImplementation; set => setValue(ref _gps1OffsetForImplementation, value); }

        public double DrainProfileHeight { get; set; }

        private UndoRedoHistory<ObservableDictionaryCloneable<TCI.SurfaceLayerTypesV2, RasterStoreFast>> _surfaceRasterStoresHistory
            = new UndoRedoHistory<ObservableDictionaryCloneable < TCI.SurfaceLayerTypesV2, RasterStoreFast>>(2);
        [XmlIgnore]
        public UndoRedoHistory<ObservableDictionaryCloneable<TCI.SurfaceLayerTypesV2, RasterStoreFast>> SurfaceRasterStoresHistory
        {
            get => _surfaceRasterStoresHistory;
            set => setValue(ref _surfaceRasterStoresHistory, value);
        }

        private void boundariesBeingCollected_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            onPropertyChanged(nameof(BoundariesBeingCollected));
        }

        private void pointLabelsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            onPropertyChanged(nameof(PointLabels));
        }

        private void drainsBeingCollected_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            onPropertyChanged(nameof(DrainsBeingCollected));
        }

        /// <summary>
        /// Serialises the whole object and then passes it through Unicode2AsciiEncoding.Encode.
        /// LoadTestingOnly applies the matching Decode when a VersionNumber element is present.
        /// </summary>
        public virtual string XML
        {
            get
            {
                return Unicode2AsciiEncoding.Encode(FileIoHelpers.SerializeToString(this));
            }
        }

        public void Save(string fileName, string createdUsing, 
            string growerName = null, string farmName = null, string fieldName = null, 
            LorvaLioCutFillColorSchemesV2 cutFillColorSchemeV2 = LorvaLioCutFillColorSchemesV2.Default)
        {
            var xml = XML;

            // This is null when there is no history or no Current dictionary; the loop then runs
            // over an empty sequence and no raster layers are written.
            var surfaceRasterStores = SurfaceRasterStoresHistory?.Current?.ToList();
            var season = TordaraWrite.TordaraGetSeason("All seasons");
            var layerInfos = new List<TordaraLayerInfo>();
            var surfaceLayersToCopyOver = new List<RasterStoreFast>();

            // We use this so we know where to write our layer inforamtion to
            int layerMaskOffset = 0;
            int totalRasterSize = 0;
            int totalBitmaskArrayLength = 0;

            var extendedData = new List<TordaraExtendedData>(1) { new TordaraExtendedData() { Name = "LorvaLio Version", Value = "Pro" } };

            foreach (var kvp in surfaceRasterStores ?? Enumerable.Empty<KeyValuePair<TCI.SurfaceLayerTypesV2, RasterStoreFast> >())
            {
                // Make copy and change elements (we're changing elements to be older version)
                var surfaceRasterStore = kvp.Value.DeepCopyBySerializing();
                // Only Elevation, Design and ElevationAsApplied layers pass; any other layer kind
                // reaches continue and is left out of the file.
                switch (kvp.Key)
                {
                    case TCI.SurfaceLayerTypesV2.Elevation: 
                    case TCI.SurfaceLayerTypesV2.Design:
                    case TCI.SurfaceLayerTypesV2.ElevationAsApplied:
                        break;
                    default:
                        continue;
                }
                surfaceLayersToCopyOver.Add(surfaceRasterStore);

                var layerInfo = surfaceRasterStore.GetTordaraLayerInfoFromRasterStore(TCI.LayerNames[kvp.Key],
                    new List<string>() { TCI.LayerNames[kvp.Key] });
                layerInfos.Add(layerInfo);

                // The offsets accumulate across layers. Each layer's bitmask starts at the running
                // offset, its data follows the bitmask, and the next layer starts after that data.
                // For example, if the first layer's bitmask takes 16 bytes and it has 30 valid
                // points of a 4-byte type, the bitmask is at 0, the data at 16, and the next layer
                // starts at 136.
                totalRasterSize = (surfaceRasterStore.ColumnCount * surfaceRasterStore.RowCount);

                totalBitmaskArrayLength = 4 * TordaraRead.GetArrayLength(totalRasterSize, sizeof(UInt32));
                var validBitMask = surfaceRasterStore.GetBitmaskFromRasterStore();
                int validPointCount = 0;
                for (int i = 0; i < validBitMask.Count; i++)
                {
                    if (validBitMask[i]) validPointCount++;
                }
                // Only cells set in the bitmask carry data, so the data length is the count of
                // valid cells times the byte size of the layer's data type.
                int validByteCount = validPointCount * TordaraDataTypesByteSizes.Sizes[layerInfo.DataType];
                layerInfo.BitmaskStartByteOffset = layerMaskOffset;
                layerMaskOffset += totalBitmaskArrayLength;
                layerInfo.DataStartByteOffset = layerMaskOffset;
                layerMaskOffset += (validByteCount);
            }

            // Null grower, farm or field names become fixed placeholder text. The XML root is
            // renamed to the older name. The format name here is the one LoadTestingOnly insists
            // on.
            var documentInfo = TordaraWrite.CreateBasicTordaraDocumentInfo<RasterStoreFast>(
                growerName ?? "unknown grower", farmName ?? "unknown farm", fieldName ?? "unknown field", "",
                createdUsing, 
                extendedData, 
                xml.Replace("LorvaLioProjectVariablesV2", "LorvaLioProjectVariables"),
                layerInfos, surfaceLayersToCopyOver, TordaraWrite.DefaultCompressionMethod, "PCT LorvaLio Image", 1);

            // Rename the original if it exists
            var backupFileName = fileName + ".backup";
            // Any earlier backup is deleted first because File.Move throws when the destination
            // already exists.
            if (File.Exists(fileName))
            {
                File.Delete(backupFileName);
                File.Move(fileName, backupFileName);
            }
            // A bare file name has no directory part, so it is written relative to the current
            // directory and the drive and folder checks are skipped.
            if (!string.IsNullOrWhiteSpace(Path.GetDirectoryName(fileName)))
            {
                // If the file path refers to an openable path, ensure the path exists and, if it doesn't, create it.
                // If the string does not refer to a valid searchable DriveInfo (refering to an unmapped network drive), throw an exception immediately.
                if (!Directory.Exists(Path.GetPathRoot(Path.GetFullPath(fileName))))
                    throw new DriveNotFoundException("Unable to find the drive you wish to be saving to");
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            }
            try
            {
                TordaraWrite.Create<RasterStoreFast>(fileName, documentInfo, layerInfos, surfaceLayersToCopyOver);
                // The new file is read back. Any error message deletes it and throws, which the
                // catch below turns into restoring the backup.
                TordaraRead.ReadTordaraDocumentInfoSectionAsString(fileName, out string errorMessage);
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    File.Delete(fileName);
                    throw new InvalidOperationException(errorMessage);
                }
            }
            catch (Exception ex)
            {
                // The backup is moved back only when it exists and the new file is gone, and never
                // when fileName itself ends in .backup. The exception is then rethrown unchanged.
                if (!fileName.EndsWith(".backup") && File.Exists(backupFileName) && !File.Exists(fileName))
                {
                    File.Move(backupFileName, fileName);
                }
                throw;
            }
            // On success the backup is removed. If no exception occurred but the file is still
            // missing, an InvalidOperationException is thrown instead.
            if (File.Exists(fileName))
            {
                File.Delete(backupFileName);
                return;
            }
            throw new InvalidOperationException("Failed to create file.");
        }

        /// <summary>
        /// Loads a .tcp project file.
        /// </summary>
        public static LorvaLioProjectVariablesV2_JustWhatsSerialised LoadTestingOnly(string filename)
        {
            // A missing file is reported as a MessageBoxException with translated text rather than
            // letting the Tordara readers fail.
            if (!File.Exists(filename))
                throw new MessageBoxException(
                    Translation._("Failed loading a project file.") + Environment.NewLine +
                    Translation._("Please check the directory."),
                    Translation._("Problem Opening file"));
            var allLayerPreviews = TordaraLayerList.GetAllLayers(filename);
            var documentInfo = TordaraRead.ReadTordaraDocumentInfoSection(filename, out string documentInfoError);
            if (!string.IsNullOrWhiteSpace(documentInfoError))
            {
                throw new MessageBoxException(documentInfoError, Translation._("Problem..."));
            }
            // Only the format name that Save writes is accepted; any other Tordara document is
            // rejected with its format name shown.
            if (documentInfo.FormatName != "PCT LorvaLio Image")
            {
                throw new MessageBoxException(Translation._("You can not read a file of type") + " '" + documentInfo.FormatName + "' " + Translation._("in this program."), Translation._("Problem..."));
            }

            // Picks the decoder. With no VersionNumber element the XML is used as stored. With
            // exactly 2.0 it uses Decode_Old. Any other version, such as 2.1, uses Decode.
            var xmlData = (documentInfo.CustomXml.Contains("<VersionNumber>"))
                ? (documentInfo.CustomXml.Contains("<VersionNumber>2.0</VersionNumber>")
                    ? Unicode2AsciiEncoding.Decode_Old(documentInfo.CustomXml) // Unicode fix was broken around version 2.0 releases
                    : Unicode2AsciiEncoding.Decode(documentInfo.CustomXml)
                  )
                : documentInfo.CustomXml;

            // Saved files name the root LorvaLioProjectVariables, so the name is switched back
            // to the V2 root before deserialising; this mirrors the Replace done in Save.
            var v = FileIoHelpers.DeserializeFromString<LorvaLioProjectVariablesV2_JustWhatsSerialised>(xmlData
                .Replace("LorvaLioProjectVariables", "LorvaLioProjectVariablesV2"));

            // Had an issue where loading a project that was missing information aboud the layers at all.
            if (v.VersionNumber == null)
            {
                // It was the old format
                var v1 = FileIoHelpers.DeserializeFromString<LorvaLioProjectVariables>(documentInfo.CustomXml);
                // The old-format object is copied into a fresh instance through CopyFrom, so
                // nothing from the first deserialise pass is kept. With no VersionNumber element,
                // xmlData and CustomXml are the same text.
                v = new LorvaLioProjectVariablesV2_JustWhatsSerialised();
                v.CopyFrom(v1);
                // Handle old contours
                if (v?.ContourCollection?.GetContoursInfo()?.Lines?.Any() == true &&
                    v?.PolyRegions.Any() == true)
                {
                    // Clear regions for guide lines for contours
                    v.PolyRegions = null;
                }
            }

            // FieldBoundaries is always cleared after loading; the null check only skips the
            // assignment when it is already null.
            if (v.FieldBoundaries != null)
            {
                v.FieldBoundaries = null;
            }

            // Seeded with the project's zone and hemisphere, for example 55S; each layer read adds
            // its own. A project at 55S with a layer at 56S gives two entries, and every raster is
            // then reset to 55S below.
            HashSet<string> utmZones = new HashSet<string> { $"{v.UtmZone}{v.UtmNS}" };

            if (allLayerPreviews != null &&
                allLayerPreviews.Any())
            {
                var newSurfaceLayerHistory = new ObservableDictionaryCloneable<TCI.SurfaceLayerTypesV2, RasterStoreFast>();
                // The new dictionary is pushed before filling so that Current refers to it inside
                // the loop. The additions happen between BeginTransaction here and EndTransaction
                // after the loop.
                newSurfaceLayerHistory.BeginTransaction();
                v.SurfaceRasterStoresHistory.Push(newSurfaceLayerHistory);
                foreach (TordaraLayerPreviewInfo layerPreview in allLayerPreviews)
                {
                    // A read error on one layer is shown to the user, and that layer is skipped
                    // while the rest keep loading.
                    var layerRaster = TordaraRead.GetRasterStoreFromTordara(filename, layerPreview.LayerIndex, layerPreview.CompressionMethod, out string readError);
                    if (!string.IsNullOrWhiteSpace(readError))
                    {
                        MessageBoxHelper.Show(Translation._("Error reading") + " " + layerPreview.LayerName + ": " + readError);
                        continue;
                    }
                    try
                    {
                        // The layer name is matched against TCI.LayerNames ignoring case. First
                        // throws when nothing matches, and that exception, like the empty-name one
                        // below, is caught and rethrown as an unrecognised-layer
                        // MessageBoxException.
                        var tLayerInfo = TCI.LayerNames.Where(v=> v.Value.Equals(layerPreview.LayerName, StringComparison.InvariantCultureIgnoreCase)).First();
                        if (string.IsNullOrEmpty(tLayerInfo.Value))
                            throw new MessageBoxException(Translation._("One of the layers in the project was invalid and we weren't able to continue. Please contact support."), Translation._("Problem..."));
                        v.SurfaceRasterStoresHistory.Current[tLayerInfo.Key] = layerRaster;
                        utmZones.Add($"{layerRaster.UTMZone}{layerRaster.UTMNS}");
                    }
                    catch (Exception ex)
                    {
                        Telemetry.TrackException(ex);
                        throw new MessageBoxException(Translation._("The project contained an unrecognized layer type") + "? : " + layerPreview.LayerName, 
                            Translation._("Problem..."), ex);
                    }
                }
                v.SurfaceRasterStoresHistory.Current.EndTransaction();
            }
            // The count can only exceed one after at least one layer was added above, so Current
            // is set when this loop runs.
            if (utmZones.Count > 1)
            {
                // correcting the utm defintion
                foreach (var rasterStore in v.SurfaceRasterStoresHistory.Current)
                {
                    rasterStore.Value.UTMZone = v.UtmZone;
                    rasterStore.Value.UTMNS = v.UtmNS;
                }
            }

            // An empty ElevationList is turned into null after loading.
            if (v.ElevationList != null && !v.ElevationList.Any())
                v.ElevationList = null;
            
            // Duplicates are keyed on label text plus the location's ToString, and the first of
            // each is kept in order. For example, A at (1,2), A at (1,2) and B at (1,2) leave the
            // first A and B. Assigning through the setter moves the change handler to the new
            // collection.
            if(v?.PointLabels?.Count > 1)
            {
                HashSet<string> labelsInSet = new HashSet<string>();
                List<PointLabel> labelsInList = new List<PointLabel>();
                foreach(PointLabel pl in v.PointLabels)
                {
                    if (!labelsInSet.Contains(pl.Label + ">>" + pl.Location.ToString()))
                    {
                        labelsInSet.Add(pl.Label + ">>" + pl.Location.ToString());
                        labelsInList.Add(pl);
                    }
                }
                v.PointLabels = new ObservableCollection<PointLabel>(labelsInList);
            }
            if(filename.EndsWith(".backup",StringComparison.InvariantCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.LastIndexOf(".backup"));
            }
            return v;
        }
        
        /// <summary>
        /// Properties are copied from the old object first; then PolyRegions is replaced with a new
        /// collection, so only converted regions remain. Each region's rasters are converted with
        /// ToFastRaster, and OutputRaster falls back to the converted SourceRaster. Id and
        /// UserFriendlyId count up from 1, so three old regions get 1, 2 and 3.
        /// </summary>
        protected void CopyFrom(LorvaLioProjectVariables oldFormat)
        {
            oldFormat.CopyPropertiesTo(this);
            PolyRegions = new ObservableCollection<PolyRegion>();
            var regionId = 0;
            oldFormat.Regions.ForEach(region =>
            {
                var nr = new PolyRegion();
                region.CopyPropertiesTo(nr);
                nr.SourceRaster = region?.SourceRaster?.ToFastRaster();
                nr.OutputRaster = region?.OutputRaster?.ToFastRaster() ?? region?.SourceRaster?.ToFastRaster();
                nr.Id = ++regionId;
                nr.UserFriendlyId = regionId;
                PolyRegions.Add(nr);
            });
        }
    }
}
