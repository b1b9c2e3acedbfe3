using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using DotSpatialHelpers;
using Ionic.Zip;
using Messaging;
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Style = SharpKml.Dom.Style;
using Vector = SharpKml.Base.Vector;
using LineString = SharpKml.Dom.LineString;

namespace ControlLayerManagement.Models
{
    [Serializable]
    [DataContract]
    public abstract class LayerVariables : ScriptableActions.IdHandler, ILayerVariables, INotifyPropertyChanged
    {
        #region Feilds and Properties

        [XmlIgnore]
        public Dictionary<string, object> Attachments { get; set; } = new Dictionary<string, object>();

        [XmlIgnore]
        public abstract string MapperId { get; set; }

        protected abstract BitmapSource CreateThumbview(int width, int height);

        private BitmapSource _thumbview;
        private bool _isSelected;
        private bool _isActive;
        private bool _isActiveIn3d;
        private readonly Dictionary<string, BitmapSource> _thumbviewCache = new Dictionary<string, BitmapSource>();
        private Size _thumbviewDimensions = Size.Empty;

        private bool _linkedToSurfaces;
        private BusyStatus _busyStatus;
        private object _editor;

        private bool _isTemporaryLayer;

        /// <summary>
        /// Default percent opacity for layers.
        /// </summary>
        private double _opacity = 100;

        protected string _displayName = string.Empty;

        #endregion

        #region Constructors

        public LayerVariables()
        {
        }

        public LayerVariables(bool isSelected, double opacity)
            : this()
        {
            IsSelected = isSelected;
            Opacity = opacity;
        }

        #endregion Constructors

        #region properties

        [DataMember(Order = 1)]
        public string SourceFile { get; set; }

        [DataMember(Order = 2)]
        public double Opacity
        {
            get => _opacity;
            set
            {
                // Exact comparison of doubles, so any difference, however small, raises a
                // notification.
                if (_opacity != value)
                {
                    _opacity = value;
                    OnPropertyChanged(nameof(Opacity));
                }
            }
        }

        [DataMember(Order = 3)]
        public bool IsSelected
        {
            get => _isSelected;
            set => setValue(ref _isSelected, value);
        }

        [DataMember(Order = 4)]
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    // The "selection" attachment is dropped when the layer becomes inactive, so an
                    // inactive layer never keeps a selection attachment.
                    if (!_isActive && Attachments.ContainsKey("selection"))
                        Attachments.Remove("selection");
                    // Activating or deactivating always resets the 3D flag to match; IsActiveIn3d
                    // can differ from IsActive only after it is set on its own.
                    _isActiveIn3d = _isActive;
                    OnPropertyChanged(nameof(IsActive));                    
                    // IsActiveRealSurface is derived from IsActive, so listeners are notified of
                    // it here as well.
                    OnPropertyChanged(nameof(IsActiveRealSurface));
                    OnPropertyChanged(nameof(IsActiveIn3d));
                }
            }
        }

        [XmlIgnore]
        public bool IsActiveIn3d
        {
            get => _isActiveIn3d;
            set
            {
                if (_isActiveIn3d != value)
                {
                    _isActiveIn3d = value;
                    OnPropertyChanged(nameof(IsActiveIn3d));
                }
            }
        }

        [XmlIgnore]
        public bool IsActiveRealSurface
        {
            get
            {
                var elevationLayer = this as ElevationLayerVariables;
                // True only for an active elevation layer whose surface is an original or design
                // surface.
                return elevationLayer != null &&
                    IsActive &&
                    (elevationLayer.SurfaceType == SurfaceType.OriginalSurface ||
                    elevationLayer.SurfaceType == SurfaceType.DesignSurface);
            }
        }

        [XmlIgnore]
        public bool IsOverlay
        {
            get
            {
                var elevationLayer = this as ElevationLayerVariables;
                if (elevationLayer != null)
                {
                    // Surface types not listed here fall through and count as not being an
                    // overlay.
                    switch (elevationLayer.SurfaceType)
                    {
                        case SurfaceType.OriginalSurface:
                        case SurfaceType.DesignSurface:
                            return false;

                        case SurfaceType.DifferenceSurface:
                        case SurfaceType.ElevationSet:
                        case SurfaceType.MinSurface:
                        case SurfaceType.MaxSurface:
                        case SurfaceType.BuildToDesignResult:
                        case SurfaceType.ElevationChangeResult:
                        case SurfaceType.BuildToDesignMessagesKml:
                        case SurfaceType.BuildToTargetElevationLayer:
                        case SurfaceType.BuildToProfileLayer:
                            return true;
                    }
                }
                return false;
            }
        }

        [XmlIgnore]
        public bool IsActiveOriginalSurface
        {
            get
            {
                var elevationLayer = this as ElevationLayerVariables;
                return elevationLayer != null && IsActive && elevationLayer.SurfaceType == SurfaceType.OriginalSurface;
            }
        }

        [XmlIgnore]
        public bool IsRealSurface
        {
            get
            {
                var elevationLayer = this as ElevationLayerVariables;
                return elevationLayer != null &&
                    (elevationLayer.SurfaceType == SurfaceType.OriginalSurface ||
                    elevationLayer.SurfaceType == SurfaceType.DesignSurface);
            }
        }

        [XmlIgnore]
        public bool IsDifference
        {
            get
            {
                var elevationLayer = this as ElevationLayerVariables;
                return elevationLayer != null && elevationLayer.SurfaceType == SurfaceType.DifferenceSurface;
            }
        }

        [DataMember(Order = 5)]
        public string DisplayName
        {
            get => _displayName;
            set => setValue(ref _displayName, value);
        }

        [DataMember]
        public bool LinkedToSurfaces
        {
            get => _linkedToSurfaces;
            set
            {
                _linkedToSurfaces = value;
                OnPropertyChanged(nameof(LinkedToSurfaces));
                // SurfaceTypeLetter depends on LinkedToSurfaces, so it is raised with it. This
                // setter notifies even when the value has not changed.
                OnPropertyChanged(nameof(SurfaceTypeLetter));
            }
        }

        [XmlIgnore]
        public virtual Size ThumbviewDimensions
        {
            get
            {
                // Size.Empty has negative infinite width and height, which Convert.ToInt32 cannot
                // turn into pixels, so it is replaced by 0 x 0 before first use.
                if (_thumbviewDimensions == Size.Empty)
                    _thumbviewDimensions = new Size(0, 0);
                return _thumbviewDimensions;
            }
            set
            {
                if (_thumbviewDimensions.Height != value.Height || _thumbviewDimensions.Width != value.Width)
                {
                    _thumbviewDimensions = value;
                    // Changing the size rebuilds the thumbnail at once instead of waiting for the
                    // next read of Thumbview.
                    Thumbview = CreateThumbview(Convert.ToInt32(_thumbviewDimensions.Width), Convert.ToInt32(_thumbviewDimensions.Height));
                    OnPropertyChanged(nameof(ThumbviewDimensions));
                }
            }
        }

        [XmlIgnore]
        public virtual BitmapSource Thumbview
        {
            get
            {
                // The thumbnail is built lazily on first read at the current dimensions, which are
                // 0 x 0 until ThumbviewDimensions is set.
                if (_thumbview == null)
                    _thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
                return _thumbview;
            }
            set
            {
                _thumbview = value;
                OnPropertyChanged(nameof(Thumbview));
            }
        }

        [XmlIgnore]
        public BusyStatus BusyStatus
        {
            // A default BusyStatus is created on first access, so the getter never returns null.
            get => _busyStatus ?? (_busyStatus = new BusyStatus() { DisplayDelay = new TimeSpan(0), AllowCancel = false, BusyIndicatorText = "Processing..." });
            set
            {
                _busyStatus = value;
                OnPropertyChanged(nameof(BusyStatus));
            }
        }

        [XmlIgnore]
        public virtual object Editor
        {
            get { return _editor; }
            set { _editor = value; }
        }

        [XmlIgnore]

        public bool IsTemporaryLayer
        {
            get { return _isTemporaryLayer; }
            set { setValue(ref _isTemporaryLayer, value); }
        }

        [XmlIgnore]
        public virtual bool IsDesignSurface => false;

        [XmlIgnore]
        public virtual string SurfaceTypeLetter => LinkedToSurfaces ?"A" : null;

        [XmlIgnore]
        public virtual string SurfaceTypeToolTip => null;

        [XmlIgnore]
        public virtual bool IsNull { get; protected set; }

        #endregion

        #region Thumbview

        public virtual void UpdateThumbview()
        {
            // The cache is cleared first so CreateThumbview cannot return a stale bitmap for the
            // current size.
            ClearThumbviewCache();
            Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
        }

        protected BitmapSource GetCachedThumbview(int width, int height)
        {
            // The cache key is the pixel size, for example "120x80"; one bitmap is kept per size.
            string key = $"{width}x{height}";
            _thumbviewCache.TryGetValue(key, out BitmapSource retVal);
            return retVal;
        }

        protected void SetCacheThumbview(BitmapSource bitmapSource)
        {
            if (bitmapSource == null)
                return;
            string key = $"{bitmapSource.PixelWidth}x{bitmapSource.PixelHeight}";
            // Remove before Add replaces an existing entry for the same size, because
            // Dictionary.Add throws on a duplicate key.
            _thumbviewCache.Remove(key);
            _thumbviewCache.Add(key, bitmapSource);
        }

        protected void ClearThumbviewCache()
        {
            _thumbviewCache.Clear();
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            // Thumbnail changes are kept out of the system-wide ObjectPropertyChanged message;
            // every other property change is broadcast both to bound listeners and through
            // Notifier.
            if (propName != nameof(Thumbview) && propName != nameof(ThumbviewDimensions))
                Notifier.System(MessageSubtype.ObjectPropertyChanged, this);
        }

        protected bool setValue<TProp>(
            ref TProp currentValue,
            TProp newValue,
            [CallerMemberName] string propName = null,
            params string[] dependents)
        {
            // Equals is used so reference types are compared by value and nulls are handled; the
            // setter notifies only on a real change and returns whether it changed.
            if (!Equals(currentValue, newValue))
            {
                currentValue = newValue;
                OnPropertyChanged(propName);
                if (dependents != null)
                    foreach (string dependent in dependents)
                        OnPropertyChanged(dependent);
                return true;
            }
            return false;
        }

        #endregion

        #region Exports

        /// <summary>
        /// Determines if the list of given layers can export to KML/KMZ.
        /// </summary>
        /// <param name="layers">List of layers to check if can export</param>
        /// <returns>True if the list of layers contains a layer that can export to KML/KMZ</returns>
        public static bool CanExportToKml(List<LayerVariables> layers)
        {
            int count = 0;
            foreach (LayerVariables layer in layers)
                if (layer is IExportToKml || layer is ElevationLayerVariables)
                    count++;
            // True if at least one layer is an elevation layer or implements IExportToKml.
            return count > 0;
        }

        /// <summary>
        /// Exports the given list of layers into a KML or KMZ file
        /// </summary>
        /// <param name="filename">The name of the file to export</param>
        /// <param name="layers">The list of layers to export</param>
        /// <param name="exportKmz">Flag if the file is .kmz</param>
        public static void ExportToKml(string filename, List<LayerVariables> layers, bool exportKmz, string docName = null,
            string description = null)
        {
            var kml = new Kml();
            var doc = new Document
            {
                AtomAuthor = new SharpKml.Dom.Atom.Author { Name = Telemetry.ApplicationName + " v::" + Telemetry.SoftwareVersion },
                Description = new Description()
                {
                    Text = "Powered by <a href=\"https://www.mapvendor.example\">MapVendor</a>. <br/>" + description
                }
            };
            kml.Feature = doc;
            if (!string.IsNullOrEmpty(docName))
                doc.Name = docName;

            string docName_local = null;
            string outputFolder = filename;
            string docPath = null;
            if (exportKmz)
            {
                docPath = FileIoHelpers.GetTemporaryDirectory();
                docName_local = docPath + "\\Document.kml";
            }
            else
                docName_local = filename;

            var styles = new List<Style>();
            Folder feature;
            var folders = new List<Folder>();
            int id = 1;
            int surfaceCount = 0;
            int layerCount = 1;
            var imagesAdded = new List<Tuple<string, string>>(); //[0] = imagePath, [1] = imageName
            foreach (var layer in layers)
            {
                feature = null;
                var kmlLayer = layer as IExportToKml;
                // Elevation layers are checked first, so a layer that is both an elevation layer
                // and IExportToKml is exported only as an image overlay.
                if (layer is ElevationLayerVariables)
                {
                    ElevationLayerVariables elevationLayer = layer as ElevationLayerVariables;
                    string imageName = $"S{++surfaceCount}.png";
                    string expImageName;
                    // Plain KML has no archive to hold images, so each image is written beside the
                    // output file with the output name as a prefix, e.g. "site.kml.S1.png".
                    if (!exportKmz)
                        expImageName = $"{filename}.{imageName}";
                    else
                    {
                        // For KMZ the image goes into the temporary folder and is recorded so it
                        // can be zipped with the document and removed with the folder afterwards.
                        expImageName = $"{docPath}\\{imageName}";
                        imagesAdded.Add(Tuple.Create(expImageName, imageName));
                    }
                    feature = elevationLayer.GetKmlOverlay(expImageName, layerCount++, false);
                }
                else if (kmlLayer != null)
                {
                    // Style ids are shared across the whole document, so each layer is handed the
                    // next free id and the counter advances by the number of styles that layer
                    // returned, keeping ids unique across layers.
                    feature = kmlLayer.GetKmlFeatures(id, out List<Style> lstyles);
                    if (lstyles != null)
                    {
                        styles.AddRange(lstyles);
                        id += lstyles.Count;
                    }
                }
                if (feature != null)
                    folders.Add(feature);
            }
            // All styles are added to the document before any folder, so every style is declared
            // ahead of the features that reference it.
            foreach (var style in styles)
                doc.AddStyle(style);
            foreach (var folder in folders)
                doc.AddFeature(folder);

            var serializer = new SharpKml.Base.Serializer();
            serializer.Serialize(kml);
            // For KMZ this writes Document.kml into the temporary folder; for KML it writes
            // straight to the requested file name.
            using (StreamWriter stream = File.CreateText(docName_local))
            {
                stream.Write(serializer.Xml);
                stream.Close();
            }

            if (exportKmz)
            {
                var zipFile = new ZipFile();
                // An empty directory path puts the document and images at the root of the archive,
                // where the relative image names written into the overlays expect to find them.
                zipFile.AddFile(docName_local, "");
                foreach (var image in imagesAdded)
                {
                    string imagePathName = image.Item1;
                    string imageName = image.Item2;
                    zipFile.AddFile(imagePathName, "");
                }
                zipFile.Save(outputFolder);
                zipFile.Dispose();
                // The temporary folder is deleted only after the archive is saved. If zipping
                // throws, the folder and the zip object are left behind.
                Directory.Delete(docPath, true);
            }
        }

        protected LineString CreateKmlLineString(List<Point> points, string utmZoneNs)
        {
            var kmlLine = new LineString
            {
                Coordinates = new CoordinateCollection()
            };

            double tLat = 0;
            double tLon = 0;

            foreach (Point point in points)
            {
                // The converter takes northing (Y) first, then easting (X).
                CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZoneNs, ref tLat, ref tLon);
                kmlLine.Coordinates.Add(new Vector(tLat, tLon));
            }

            return kmlLine;
        }

        protected LineString CreateKmlLineString(List<Point> points, List<double?> values, string utmZoneNs)
        {
            if (values == null)
                return CreateKmlLineString(points, utmZoneNs);
            var kmlLine = new LineString()
            {
                Coordinates = new CoordinateCollection()
            };
            double tLat = 0;
            double tLon = 0;
            for (int i = 0; i < points.Count; ++i)
            {
                var point = points[i];
                // A point past the end of values keeps no altitude, so values may be shorter than
                // points.
                double? value = i < values.Count ? values[i] : null;
                CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZoneNs, ref tLat, ref tLon);
                var vec = new Vector(tLat, tLon);
                if (value.HasValue)
                    vec.Altitude = value;
                kmlLine.Coordinates.Add(vec);
            }
            return kmlLine;
        }

        protected SharpKml.Dom.Point CreateKmlPoint(Point sourcePoint, string utmZoneNs)
        {
            double tLat = 0;
            double tLon = 0;

            CoordsConvert.IUTM2LatLon(sourcePoint.Y, sourcePoint.X, utmZoneNs, ref tLat, ref tLon);
            return new SharpKml.Dom.Point() { Coordinate = new Vector(tLat, tLon) };
        }

        /// <summary>
        /// Determines if the list of given layers can export to shapefile.
        /// </summary>
        /// <param name="layers">List of layers to check if can export</param>
        /// <returns>True if the list of layers can export to shapefile</returns>
        public static bool CanExportToShapefile(List<LayerVariables> layers)
        {
            if (layers == null || layers.Count == 0)
                return false;
            int count = 0;
            // Every exportable layer must be the exact runtime type of the first layer, even when
            // the first layer itself cannot export. Layers that cannot export are ignored.
            var firstLayerType = layers[0].GetType();
            if (layers[0] is IExportToShapefile)
                count++;
            for (int i = 1; i < layers.Count; i++)
            {
                if (layers[i] is IExportToShapefile)
                {
                    //should not be exporting different types of layers together 
                    if (layers[i].GetType() != firstLayerType)
                        return false;
                    count++;
                }
            }
            return count > 0;
        }

        /// <summary>
        /// Determines if the list of given layers can export to CSV.
        /// </summary>
        /// <param name="layers">List of layers to check if can export</param>
        /// <returns>True if the list of layers can export to CSV</returns>
        public static bool CanExportToCsv(List<LayerVariables> layers)
        {
            if (layers == null || layers.Count == 0)
                return false;
            int count = 0;
            var firstLayerType = layers[0].GetType();
            if (layers[0] is IExportToCsv)
                count++;
            for (int i = 1; i < layers.Count; i++)
            {
                if (layers[i] is IExportToCsv)
                {
                    //should not include different types of layers together 
                    if (layers[i].GetType() != firstLayerType)
                        return false;
                    count++;
                }
            }
            return count > 0;
        }

        /// <summary>
        /// Checks if a list of layers are the same type
        /// </summary>
        /// <typeparam name="T">Type of the layer</typeparam>
        /// <param name="layers">List of layers to check if they are the same type</param>
        /// <returns>True if all the layers are the same type of False it they are different</returns>
        private static bool areSameType<T>(IEnumerable<T> layers)
        {
            // Null, empty and single-item sequences count as the same type.
            if (layers == null || layers.CountIsLesserThan(2))
                return true;
            Type sameType;
            var firstLayer = layers.First();
            sameType = firstLayer.GetType();
            foreach (T layer in layers)
                if (layer.GetType() != sameType)
                    return false;
            return true;
        }

        /// <summary>
        /// Exports the given list of layers into a shapefile.
        /// </summary>
        /// <param name="filename">The name of the file to export</param>
        /// <param name="layers">The list of layers to export</param>
        /// <param name="csvExportMode"><see cref="CsvExportMode"/> to define how csv data to written from a geometry X and Y data points</param>
        /// <param name="isTrimble">Flag to add the Trimble columns to the exported features</param>
        public static void ExportToShapefile(string filename, IEnumerable<IExportToShapefile> layers, CsvExportMode csvExportMode, bool isTrimble)
        {
            Telemetry.TrackFeature("ShapefileExport", isTrimble ? "TrimbleExport" : "NormalShapefileExport");

            FeatureSet features = null;
            foreach (var layer in layers)
            {
                // Each layer adds its shapes into the same feature set, which starts as null for
                // the first layer to create. The result is saved only if some layer produced
                // features.
                layer.GetShapes(ref features, csvExportMode);

                if (isTrimble)
                    features = ShapeTrimbleHelper.AddTrimbleColumns(features);
            }

            features?.SaveAs(filename, true);
        }

        /// <summary>
        /// Gets the <see cref="ProjectionInfo"/> for a give UTM zone and north/south
        /// IMPORTANT: DOES NOT CLONE
        /// </summary>
        /// <param name="utmZone">UTM zone for the <see cref="ProjectionInfo"/></param>
        /// <param name="utmNs">North/South/Northern/Southern UTM zone type</param>
        /// <returns>The <see cref="ProjectionInfo"/> of the requested values</returns>
        public static ProjectionInfo GetUTMProjectionInfo(int utmZone, string utmNs)
        {
            return DotSpatialReprojectHelpers.GetUTMProjectionInfo(utmZone, utmNs);
        }

        /// <summary>
        /// Gets the coordinates of the shape for the given points.
        /// </summary>
        /// <param name="points">The points of the shape</param>
        public static List<Coordinate> GetShapeCoordinates(IEnumerable<Point> points)
        {
            var coordinates = new List<Coordinate>();
            foreach (Point point in points)
                coordinates.Add(new Coordinate(point.X, point.Y));
            return coordinates;
        }

        public static List<Coordinate> GetShapeCoordinates(params Point[] points)
        {
            var coordinates = new List<Coordinate>();
            foreach (Point point in points)
                coordinates.Add(new Coordinate(point.X, point.Y));
            return coordinates;
        }

        /// <summary>
        /// Gets the coordinates of the shape for the given points. UTM is converted to Lat/Lon (dotspatial only accepts Lat/Lon)
        /// </summary>
        /// <param name="utmZoneNs">UTM Zone North or South</param>
        /// <param name="points">The points of the shape</param>
        public static List<Coordinate> GetShapeCoordinatesLatLon(string utmZoneNs, IEnumerable<Point> points)
        {
            double tLat = 0;
            double tLon = 0;
            var coordinates = new List<Coordinate>();
            foreach (Point point in points)
            {
                CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZoneNs, ref tLat, ref tLon);
                // Coordinate takes X then Y, so longitude goes first here.
                coordinates.Add(new Coordinate(tLon, tLat)); //use tLon since DotSpatial only uses this for lat/lon
            }
            return coordinates;
        }

        public static List<Coordinate> GetShapeCoordinatesLatLon(string utmZoneNs, params Point[] points)
        {
            double tLat = 0;
            double tLon = 0;
            var coordinates = new List<Coordinate>();
            foreach (Point point in points)
            {
                CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZoneNs, ref tLat, ref tLon);
                coordinates.Add(new Coordinate(tLon, tLat)); //use tLon since DotSpatial only uses this for lat/lon
            }
            return coordinates;
        }

        public static string FormatColor(System.Windows.Media.Color color)
        {
            // Lower-case hex of red, green and blue with alpha dropped; for example, R=255, G=128,
            // B=0 gives "#ff8000".
            return $"#{color.R:x2}{color.G:x2}{color.B:x2}";
        }

        /// <summary>
        /// Exports the given list of layers into a CSV file.
        /// </summary>
        /// <param name="filename">The name of the file to export</param>
        /// <param name="layers">The list of layers to export</param>
        /// <param name="pi">
        /// The output projection info specified by the export window. This is for the output data only,
        /// each individual layer has their own native projection info seperate from this parameter.</param>
        /// <param name="csvExportMode"><see cref="CsvExportMode"/> to define how csv data to written from a geometry X and Y data points</param>
        /// <param name="delimiter">Character used to separate each value within each row of csv data</param>
        public static void ExportToCsv(string filename, List<LayerVariables> layers, CsvExportMode csvExportMode, ProjectionInfo pi,
            char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            //only allow exporting the same type
            if (!areSameType(layers))
                return;
            // The file is opened as ASCII, so characters outside that range are written as '?'.
            using (var file = new StreamWriter(filename, false, Encoding.ASCII))
            {
                bool firstIteration = true;
                foreach (var layer in layers)
                {
                    var layerCSV = layer as IExportToCsv;
                    if (layerCSV != null)
                    {
                        var csvLines = layerCSV.GetCsvString(csvExportMode, pi, delimiter, includeHeaders, useCultureInvariantNumbers);
                        if (csvLines != null && csvLines.Any())
                        {
                            // Blank lines go between blocks only, never before the first block or
                            // after the last.
                            if (firstIteration)
                                firstIteration = false;
                            else
                            {
                                file.WriteLine();
                                file.WriteLine();
                            }
                            foreach (string csvLine in csvLines)
                                file.WriteLine(csvLine);
                        }
                        else
                            throw new Exception("There was no CSV data available to export?");
                    }
                }
            }
        }

        /// <summary>
        /// Export given layers into Csv grid format
        /// </summary>
        /// <param name="filename">path to be saved to</param>
        /// <param name="layers">layers to export</param>
        /// <param name="csvExportMode"><see cref="CsvExportMode"/> to define how csv data to written from a geometry X and Y data points</param>
        /// <param name="delimiter">Character used to separate each value within each row of csv data</param>
        public static void ExportToCsvGrid(string filename, List<LayerVariables> layers, CsvExportMode csvExportMode, char delimiter)
        {
            if (!areSameType(layers))
                return;
            using (var file = new StreamWriter(filename, false, Encoding.ASCII))
            {
                bool firstIteration = true;
                foreach (var layer in layers)
                {
                    var layerCSV = layer as IExportToCsv;
                    if (layerCSV != null)
                    {
                        // No projection is given here, unlike ExportToCsv, and layers with no rows
                        // are skipped silently.
                        var csvLines = layerCSV.GetCsvString(csvExportMode, null, delimiter);
                        if (csvLines != null && csvLines.Any())
                        {
                            if (firstIteration)
                                firstIteration = false;
                            else
                            {
                                file.WriteLine();
                                file.WriteLine();
                            }
                            foreach (string csvLine in csvLines)
                                file.WriteLine(csvLine);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Read the style info in a placemark to the current layer.
        /// </summary>
        public bool ReadStyle(Placemark placemark, IEnumerable<Style> styles)
        {
            if (placemark.StyleUrl != null)
            {
                // First find out which style is used in this placemark
                var styleId = placemark.StyleUrl.ToString();
                if (string.IsNullOrEmpty(styleId))
                    return false;
                // A style reference such as "#lineStyle" is matched against style Ids without the
                // '#'.
                styleId = styleId.Trim(new[] { '#' });
                var style = styles.FirstOrDefault(s => s.Id == styleId);
                // If no style has that id, the null style is passed on, and the default override
                // returns false.
                return ReadStyle(style);
            }

            // Try to read from the placemark internal styles.
            return ReadStyle(placemark.Styles.FirstOrDefault() as Style);
        }

        public virtual bool ReadStyle(Style style)
        {
            return false;
        }

        public virtual string TypeAndName => DisplayName;

        #endregion
    }
}
