/*
 * Keeps several polylines in one flat vertex list: PolylineIndices holds the first vertex index of
 * each polyline, and Values holds an optional elevation per vertex. The vertex editing methods
 * keep the start indices in step with the vertex list, and every edit calls resetSmoothing so that
 * later smoothing starts from the edited shape. Smooth rebuilds the vertex list from a saved copy
 * in OriginalLines, and the SmoothStrength and DPTolerance setters wrap it in an undo step built
 * from GetGeometryState. Each importer clears the three lists and appends polylines, converting to
 * this overlay's UTM zone where its source needs it. The KML, shapefile, CSV, linework and drawing
 * outputs all cut polylines out of the vertex list using the same start-index ranges.
 */
using Mapper;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Win32;
using SharpKml.Base;
using SharpKml.Engine;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using ControlLayerManagement.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using CommonLib.HelperCode.IO;
using CommonLib.HelperCode;
using MapLib;
using Shapes2DHelper;
using SurfaceLib;
using SharpKml.Dom;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using ControlLayerManagement;
using System.ComponentModel;
using netDxf.Entities;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;
using LineString = SharpKml.Dom.LineString;

namespace ControlOverlays.Models
{
    /// <summary>
    /// Members marked DataMember belong to the data contract; members without it, such as the brush
    /// cache and the thumbnail controls, are left out when DataContractSerializer writes this
    /// overlay.
    /// </summary>
    [DataContract]
    public class PolylineOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportToShapefile, IImportShapefile, IImportKml, IImportDxf, IExportToCsv, IImportCsv, IImportPctxyz, IExportAsLinework, IDrawing
    {
        #region constructors

        public PolylineOverlay()
            : this("Polyline")
        {
            // The parameterless constructor first chains to the name constructor, so DisplayName
            // becomes "Polyline". It then passes the names of the five style properties to
            // OverlayEditor.InitializeProperties.
            OverlayEditor.InitializeProperties(this, new[]
            {
                nameof (LineColor),
                nameof (LineThickness),
                nameof (ShowDistances),
                nameof (ShowAngles),
                nameof (ShowSlopes)
            });
        }

        public PolylineOverlay(string displayName)
        {
            // A null name falls back to "Polyline". This constructor does not make the
            // InitializeProperties call that the parameterless one makes.
            _displayName = displayName ?? "Polyline";
        }

        public PolylineOverlay(List<Point> vertices, List<int> polylineIndices = null)
            : this()
        {
            // Unlike the Vertices setter, which copies, this stores the caller's list object
            // itself, so later changes made through either reference are seen by both. A null
            // polylineIndices leaves the start list empty; findPolyline and DeleteVertex treat
            // that as one polyline starting at 0.
            _vertices = vertices;
            if (polylineIndices != null)
            {
                _polylineIndices = polylineIndices;
            }
        }

        public PolylineOverlay(List<List<Point>> paths)
            : this()
        {
            // Concatenates the paths and records where each one starts. Example: paths of 3, 0 and
            // 2 points give 5 vertices and starts [0,3,3]; an empty path still gets a start entry,
            // equal to the next one.
            var allVertices = new List<Point>();
            var indices = new List<int>();
            var currentIndex = 0;
            foreach (var path in paths)
            {
                allVertices.AddRange(path);
                indices.Add(currentIndex);
                currentIndex += path.Count;
            }
            Vertices = allVertices;
            PolylineIndices = indices;
        }

        #endregion

        #region public properties

        #region geometry

        /// <summary>
        /// The setter below copies into this list rather than replacing it, so a list reference
        /// taken from the getter stays valid after assignment.
        /// </summary>
        private readonly List<Point> _vertices = new List<Point>();

        /// <summary>
        /// The getter returns the live list, so a caller that adds or removes vertices through it
        /// must also adjust PolylineIndices and Values.
        /// </summary>
        [DataMember]
        public virtual List<Point> Vertices
        {
            get { return _vertices; }
            set
            {
                _vertices.Clear();
                if (value != null)
                {
                    _vertices.AddRange(value);
                }
            }
        }

        private readonly List<int> _polylineIndices = new List<int>();

        /// <summary>
        /// Start indices in ascending order. Polyline i runs from PolylineIndices[i] to
        /// PolylineIndices[i+1]-1, and the last polyline runs to the end of Vertices. Example:
        /// [0,4] with 7 vertices gives vertices 0–3 and 4–6.
        /// </summary>
        [DataMember]
        public virtual List<int> PolylineIndices
        {
            get { return _polylineIndices; }
            set
            {
                _polylineIndices.Clear();
                if (value != null)
                {
                    _polylineIndices.AddRange(value);
                }
            }
        }

        private readonly List<double?> _values = new List<double?>();

        /// <summary>
        /// Elevations are index-aligned with Vertices when present, but the list may be shorter or
        /// empty, so reads go through GetVertexValue. They are held in metres: the text importer
        /// converts from the chosen length unit, and GetCsvString converts back.
        /// </summary>
        [DataMember]
        public virtual List<double?> Values
        {
            get { return _values; }
            set
            {
                _values.Clear();
                if (value != null)
                {
                    _values.AddRange(value);
                }
            }
        }

        private LayerVariablesCollection _elevationLayers;

        /// <summary>
        /// Used only by GetElevation, which drives GetSegmentSlope. These are not the per-vertex
        /// Values.
        /// </summary>
        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get { return _elevationLayers; }
            set { setValue(ref _elevationLayers, value); }
        }

        #endregion

        #region utm

        private int _utmZone;

        /// <summary>
        /// The importers choose a zone from the data only when this is negative; otherwise they
        /// convert into the zone already set here.
        /// </summary>
        [DataMember]
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged(nameof (UtmZone));
            }
        }

        private string _utmZoneNs = "S";

        /// <summary>
        /// Joined with UtmZone into zone strings for the coordinate conversions; zone 33 with "N"
        /// gives "33N".
        /// </summary>
        [DataMember]
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged(nameof (UtmNs));
            }
        }

        #endregion utm

        #region line

        /// <summary>
        /// The brush cache is cleared whenever the colour changes and is rebuilt on the next read
        /// of LineBrush.
        /// </summary>
        private Color _lineColor = Colors.Blue;
        private Brush _lineBrush;

        [DataMember]
        public Color LineColor
        {
            get { return _lineColor; }
            set
            {
                // Returning early on an equal colour keeps the cached brush and avoids a change
                // notification.
                if (_lineColor == value) return;
                _lineColor = value;
                _lineBrush = null;
                OnPropertyChanged(nameof (LineColor));
            }
        }

        /// <summary>
        /// A single SolidColorBrush is created lazily and reused by GetDrawing until LineColor
        /// changes.
        /// </summary>
        [XmlIgnore] public Brush LineBrush { get { return _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)); } }

        private double _lineThickness = 2;

        /// <summary>
        /// Read as a screen width that GetDrawing scales by the editor's pixel width, unless
        /// UseRealUnitWidth is set.
        /// </summary>
        [DataMember]
        public double LineThickness
        {
            get { return _lineThickness; }
            set
            {
                if (_lineThickness == value) return;
                _lineThickness = value;
                OnPropertyChanged(nameof (LineThickness));
            }
        }

        private bool _showDistances = true;

        /// <summary>
        /// These three flags only store a value and notify here. ShowDistances also sets the label
        /// visibility of the KML line style.
        /// </summary>
        [DataMember]
        public bool ShowDistances
        {
            get { return _showDistances; }
            set
            {
                _showDistances = value;
                OnPropertyChanged(nameof (ShowDistances));
            }
        }

        private bool _showAngles = true;

        [DataMember]
        public bool ShowAngles
        {
            get { return _showAngles; }
            set
            {
                _showAngles = value;
                OnPropertyChanged(nameof (ShowAngles));
            }
        }

        private bool _showSlopes;

        [DataMember]
        public bool ShowSlopes
        {
            get { return _showSlopes; }
            set
            {
                _showSlopes = value;
                OnPropertyChanged(nameof (ShowSlopes));
            }
        }

        public const string MAPPER_ID_PREFIX = "PolylineOverlay"; 
        /// <summary>
        /// Built on the first read from the prefix and Id, so Id 7 gives "PolylineOverlay7". An
        /// assigned value replaces it, and assigning null makes the next read build it again.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id;
                }

                return _mapperId;
            }
            set { _mapperId = value; }
        }

        /// <summary>
        /// A snapshot of each polyline taken before smoothing. Smooth fills it when it is empty and
        /// always derives its output from it, so changing the strength repeatedly does not pile
        /// smoothing on smoothing. resetSmoothing clears it after each edit.
        /// </summary>
        private readonly List<Point[]> _originalLines = new List<Point[]>();

        [DataMember]
        public List<Point[]> OriginalLines
        {
            get { return _originalLines; }
            set
            {
                _originalLines.Clear();
                if (value != null)
                {
                    _originalLines.AddRange(value);
                }
            }
        }

        private int _smoothStrength;

        /// <summary>
        /// In percent; Smooth divides it by 100, so 50 gives a factor of 0.5.
        /// </summary>
        [DataMember]
        public int SmoothStrength
        {
            get { return _smoothStrength; }
            set
            {
                if (_smoothStrength != value)
                {
                    // The geometry is rewritten only while an OverlayEditor is in Edit mode.
                    // Otherwise just the number changes and the vertices stay as they are.
                    if (Editor is OverlayEditor overlayEditor && overlayEditor.EditMode == OverlayEditMode.Edit)
                    {
                        // The old state has to be captured before Smooth rewrites the lists,
                        // because pushChangeToUndoStack reads the new state afterwards.
                        var geomOld = GetGeometryState();
                        // Smooth runs with the new strength and the current tolerance, before the
                        // field is updated.
                        Smooth(value, _dPTolerance);
                        pushChangeToUndoStack(geomOld);
                    }

                    _smoothStrength = value;
                    OnPropertyChanged(nameof (SmoothStrength));
                    OnPropertyChanged("ContourLinesCount");
                    OnPropertyChanged("ContourPointsCount");
                    OnPropertyChanged(nameof( Vertices));
                }
            }
        }

        /// <summary>
        /// The Douglas–Peucker tolerance, in metres, that Smooth applies after smoothing. Zero
        /// skips simplification.
        /// </summary>
        private double _dPTolerance;
        /// <summary>
        /// Set by MoveVertex and exposed read-only through LastModifiedVertex.
        /// </summary>
        protected int _lastModifiedVertex;
        private Mapper.MapControl _thumbviewMapControl_;
        private string _mapperId;

        /// <summary>
        /// This follows the same pattern as SmoothStrength, but passes the new tolerance together
        /// with the current strength.
        /// </summary>
        [DataMember]
        public double DPTolerance
        {
            get { return _dPTolerance; }
            set
            {
                if (_dPTolerance != value)
                {
                    if (Editor is OverlayEditor overlayEditor && overlayEditor.EditMode == OverlayEditMode.Edit)
                    {
                        var geomOld = GetGeometryState();
                        Smooth(_smoothStrength, value);
                        pushChangeToUndoStack(geomOld);
                    }

                    _dPTolerance = value;
                    OnPropertyChanged(nameof (DPTolerance));
                    OnPropertyChanged("ContourLinesCount");
                    OnPropertyChanged("ContourPointsCount");
                    OnPropertyChanged(nameof( Vertices));
                }
            }
        }

        [XmlIgnore]
        public int LastModifiedVertex
        {
            get { return _lastModifiedVertex; }
        }

        /// <summary>
        /// Lazily builds an offscreen MapControl in the overlay's zone, and with it
        /// _thumbviewEditor, which is tied to this overlay and to the main editor. The zone is
        /// copied once, so later UtmZone changes do not reach this control.
        /// </summary>
        [XmlIgnore]
        private Mapper.MapControl _thumbviewMapControl
        {
            get
            {
                if (_thumbviewMapControl_ == null)
                {
                    _thumbviewMapControl_ = new Mapper.MapControl
                    {
                        UTMZone = UtmZone,
                        UTMNS = UtmNs
                    };
                    _thumbviewEditor = new PolylineOverlayEditor(_thumbviewMapControl_, this, Editor as PolylineOverlayEditor);
                }

                return _thumbviewMapControl_;
            }
        }

        [XmlIgnore]
        private PolylineOverlayEditor _thumbviewEditor { get; set; }

        private bool _useRealUnitWidth;

        /// <summary>
        /// When real-unit width is switched off, the thickness is clamped to the last entry of
        /// OverlayEditor.LineThicknesses; a thickness of 25 with a last entry of 10 becomes 10.
        /// </summary>
        [DataMember]
        public bool UseRealUnitWidth
        {
            get { return _useRealUnitWidth; }
            set
            {
                if (_useRealUnitWidth == value)
                {
                    return;
                }

                _useRealUnitWidth = value;
                OnPropertyChanged(nameof (UseRealUnitWidth));
                if (!_useRealUnitWidth)
                {
                    var maxAllowed = OverlayEditor.LineThicknesses[OverlayEditor.LineThicknesses.Count-1];
                    if(LineThickness >maxAllowed){
                        LineThickness = maxAllowed;
                    }
                }
            }
        }
        #endregion line

        [XmlIgnore]
        public override string SurfaceTypeLetter
        {
            get
            {
                if (HackyContoursOverlay != null)
                {
                    return "Contour";
                }
                return base.SurfaceTypeLetter;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public LayerVariables HackyContoursOverlay { get; set; }
        #endregion

        #region implement LayerVariables

        
        /// <summary>
        /// A cached bitmap wins. Otherwise zero sizes or a missing Editor yield null. The offscreen
        /// control is then measured, arranged and laid out at the requested size before the editor
        /// redraws, so the zoom and the render see a real size. The result is rendered at 96 dpi
        /// and cached.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            var cachedThumbview = GetCachedThumbview(width, height);
            if (cachedThumbview != null)
            {
                return cachedThumbview;
            }

            if (width == 0 || height == 0)
            {
                return null;
            }

            if (Editor == null)
            {
                return null;
            }

            // Reading this property also creates _thumbviewEditor on first use, which is why that
            // field is checked only after this line.
            var gridControl = _thumbviewMapControl;
            if (_thumbviewEditor == null)
            {
                return null;
            }

            var size = new Size(width, height);
            gridControl.Measure(size);
            gridControl.Arrange(new Rect(size));
            gridControl.UpdateLayout();
            _thumbviewEditor.Clear();
            _thumbviewEditor.Update();
            gridControl.ZoomToScaledExtent(1.2);
            var bmp = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96,
                96, PixelFormats.Default);
            bmp.Render(gridControl);

            if (bmp != null)
            {
                SetCacheThumbview(bmp);
            }
            return bmp;
        }

        #endregion

        #region editor support

        /// <summary>
        /// feature is not used; an out-of-range vertex throws from the list indexer. Resetting
        /// smoothing keeps a later Smooth from restoring the pre-edit shape from OriginalLines.
        /// </summary>
        public virtual bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            Vertices[vertex] = coordinates;
            _lastModifiedVertex = vertex;
            OnPropertyChanged("Vertex");
            resetSmoothing();
            return true;
        }

        public virtual bool DeleteVertex(int index)
        {
            // Returns false without changes when the index lies outside Vertices.
            var polyLineIndex = findPolyline(index);
            if (polyLineIndex == -1)
            {
                return false;
            }
            // An empty PolylineIndices stands for one polyline at 0, so that entry is made explicit.
            if (PolylineIndices.Count == 0)
            {
                PolylineIndices.Add(0);
            }

            var polylineIndex = PolylineIndices[polyLineIndex];
            // With starts [0,3,5] and 8 vertices, polyline 1 covers vertices 3–4, so its length is
            // 2.
            var lastVertex = polyLineIndex < PolylineIndices.Count - 1 ? PolylineIndices[polyLineIndex + 1] - 1 : Vertices.Count - 1;
            var polyLength = lastVertex - polylineIndex + 1;
            int removedPoints;
            // A polyline with more than two vertices loses just the one vertex. One with two or
            // fewer vertices is removed whole, so that no single-point polyline is left behind.
            if (polyLength > 2)
            {
                Vertices.RemoveAt(index);
                if (index < Values.Count)
                {
                    Values.RemoveAt(index);
                }
                removedPoints = 1;
            }
            else
            {
                for (var i = 0; i < polyLength; i++)
                {
                    // The removal is repeated at the same position because each RemoveAt shifts
                    // the following vertices down onto it.
                    Vertices.RemoveAt(polylineIndex);
                    if (polylineIndex < Values.Count)
                    {
                        Values.RemoveAt(polylineIndex);
                    }
                }
                removedPoints = polyLength;
                PolylineIndices.RemoveAt(polyLineIndex);
                // Stepping back makes the shift loop below start at the entry that moved into the
                // removed slot. Example: deleting vertex 4 from starts [0,3,5] removes polyline 1,
                // and [0,5] becomes [0,3].
                polyLineIndex--;
            }
            // Each later polyline's start moves down by the number of vertices removed; deleting
            // vertex 1 from starts [0,3,5] gives [0,2,4].
            for (var i = polyLineIndex + 1; i < PolylineIndices.Count; i++)
            {
                PolylineIndices[i] -= removedPoints;
            }
            OnPropertyChanged(nameof (Vertices));
            OnPropertyChanged("Geometry");
            resetSmoothing();
            return true;
        }

        private int findPolyline(int vertexIndex)
        {
            // Searches the ranges one by one. With no start entries, every valid index belongs to
            // polyline 0. An index before the first start entry falls through to -1.
            if (vertexIndex < 0 || vertexIndex >= Vertices.Count)
            {
                return -1;
            }
            var count = PolylineIndices.Count;
            if (count == 0)
            {
                return 0;
            }
            for (var iPolyline = 0; iPolyline < count; iPolyline++)
            {
                var firstVertex = PolylineIndices[iPolyline];
                var lastVertex = iPolyline < count - 1 ? PolylineIndices[iPolyline + 1] - 1 : Vertices.Count - 1;
                if (firstVertex <= vertexIndex && vertexIndex <= lastVertex)
                {
                    return iPolyline;
                }
            }

            return -1;//shouldn't be here
        }

        public bool AddPolylines(PolylineOverlay polylines)
        {
            // Either side with vertices but no start entries is treated as one polyline at 0. Note
            // that this also adds the entry to the polylines argument itself.
            if (PolylineIndices.Count == 0 && Vertices.Count > 0)
            {
                PolylineIndices.Add(0);
            }

            if (polylines.PolylineIndices.Count == 0 && polylines.Vertices.Count > 0)
            {
                polylines.PolylineIndices.Add(0);
            }

            // Offsets the other overlay's starts by this overlay's vertex count. Example: 5
            // vertices with [0], plus 4 vertices with [0,2], give [0,5,7]. Values are not copied,
            // so GetVertexValue returns null for the added vertices when Values was aligned
            // before. Nothing is notified and smoothing is not reset.
            var vertexIndex = Vertices.Count;
            Vertices.AddRange(polylines.Vertices);
            foreach (var polylineIndex in polylines.PolylineIndices)
            {
                PolylineIndices.Add(vertexIndex + polylineIndex);
            }
            return true;
        }

        public virtual GeometryState GetGeometryState()
        {

            // The virtual wrapper lets a derived type return its own state without changing
            // callers such as the smoothing setters.
            return GetGeometryStateTyped();
        }

        public virtual GeometryState GetGeometryStateTyped()
        {
            // ToList copies each list, and Point is a value type, so later edits do not alter a
            // state that is already on the undo stack.
            return new GeometryStatePolyline
            {
                Vertices = Vertices.ToList(),
                FeatureIndices = PolylineIndices.ToList(),
                Values = Values.ToList(),
                SmoothStrength = SmoothStrength,
                DPTolerance = DPTolerance
            };
        }

        public virtual void ApplyGeometryState(GeometryState geometry)
        {
            // Lists are restored through the copying setters. The smoothing numbers are written to
            // the fields directly, because their setters would run Smooth again and push another
            // undo entry while in Edit mode. OriginalLines is not part of the state and keeps its
            // contents. Other state types are ignored.
            if (geometry is GeometryStatePolyline state)
            {
                Vertices = state.Vertices;
                PolylineIndices = state.FeatureIndices;
                Values = state.Values;
                _smoothStrength = state.SmoothStrength;
                _dPTolerance = state.DPTolerance;
                OnPropertyChanged(nameof (DPTolerance));
                OnPropertyChanged(nameof (SmoothStrength));
                OnPropertyChanged("Geometry");
                OnPropertyChanged(nameof (Vertices));
            }
        }

        private void pushChangeToUndoStack(GeometryState geometryStateOld)
        {
            // Records the pair (old state, state as of now) through the undo command. This
            // requires Editor to be a PolylineOverlayEditor, whose MapControl is the command
            // target.
            Commands.UpdateGeometryParameters.Execute(
                new Tuple<LayerVariables, GeometryState, GeometryState>(this, geometryStateOld, GetGeometryState()),
                (Editor as PolylineOverlayEditor).MapControl);
        }

        public GeometryValidityErrors IsGeometryValid()
        {
            // Reports no error for any geometry.
            return GeometryValidityErrors.None;
        }

        public virtual Point GetVertex(int vertex)
        {
            // Throws for an out-of-range index, unlike GetVertexValue.
            return Vertices[vertex];
        }

        public double? GetVertexValue(int vertex)
        {
            // Returns null, rather than throwing, for indices past the end of a shorter Values
            // list.
            if (vertex < 0 || vertex >= Values.Count)
            {
                return null;
            }
            return Values[vertex];
        }

        public void Clear()
        {
            // OriginalLines is left untouched here, unlike the edit methods, which call
            // resetSmoothing.
            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            OnPropertyChanged("Geometry");
            OnPropertyChanged(nameof (Vertices));
        }

        public void InsertVertex(int index, Point coordinates)
        {
            try
            {
                // Keeps Values aligned by inserting a null elevation. When the counts already
                // differ, the mismatch is logged and every stored elevation is dropped.
                if (Values?.Count > 0)
                {
                    if (Values?.Count == Vertices.Count)
                    {
                        Values.Insert(index, null);
                    }
                    else
                    {
                        CommonLib.Telemetry.TrackTrace("Polyline-Values and Vertices are not matching", SeverityLevel.Information,
                        new []{"index",index.ToString(),
                            "coordinates",coordinates.ToString() 
                            ,"valuesCount",Values?.Count.ToString()
                            ,"vertexCount",Vertices?.Count.ToString() });
                        Values.Clear();
                    }
                }
                Vertices.Insert(index, coordinates);
            }
            catch (ArgumentOutOfRangeException e)
            {
                CommonLib.Telemetry.TrackException(e, false, new []{"index",index.ToString(),
                    "coordinates",coordinates.ToString() 
                    ,"valuesCount",Values?.Count.ToString()
                    ,"vertexCount",Vertices?.Count.ToString() });
                throw;
            }

            // Starting at 1 leaves the first start at 0. Every start at or after the index moves
            // up, so with starts [0,3] an insert at 3 gives [0,4], and the new vertex ends
            // polyline 0.
            for (var i = 1; i < PolylineIndices.Count; i++)
            {
                if (PolylineIndices[i] >= index)
                {
                    PolylineIndices[i]++;
                }
            }

            OnPropertyChanged("Geometry");
            OnPropertyChanged(nameof (Vertices));
            resetSmoothing();
        }

        public int AddVertex(Point coordinates)
        {
            // Appends to the last polyline. Values is not extended, so this vertex reads back with
            // a null elevation.
            var vertexIndex = Vertices.Count;
            Vertices.Add(coordinates);
            OnPropertyChanged("Geometry");
            OnPropertyChanged(nameof (Vertices));
            resetSmoothing();
            return vertexIndex;
        }

        /// <summary>
        /// Inserts the point between two neighbouring vertices, at the index of the second.
        /// </summary>
        public virtual bool InsertVertex(int insertAfter, int insertBefore, Point point)
        {
            // insertAfter is only compared with insertBefore; if they are equal, nothing is
            // inserted.
            if (insertAfter == insertBefore)
                return false;
            InsertVertex(insertBefore, point);
            return true;
        }

        /// <summary>
        /// Adds the point at the end of polyline <paramref name="feature"/> (the last polyline when
        /// out of range).
        /// </summary>
        public virtual bool AddVertex(Point coordinates, int feature)
        {
            // For a polyline other than the last, it inserts at the next polyline's start, which
            // by InsertVertex's shifting rule ends this feature. Example: starts [0,3,6] and
            // feature 0 insert at 3 and give [0,4,7].
            if (feature >= 0 && feature < PolylineIndices.Count - 1)
            {
                InsertVertex(PolylineIndices[feature + 1], coordinates);
            }
            else
            {
                AddVertex(coordinates);
            }
            return true;
        }

        public bool AddVertexUniqueButLast(Point coordinates)
        {
            var vertexAdded = false;
            // Appends only when at least two vertices exist and the second-to-last one differs.
            // With [A,B,C], adding B is refused and adding D is accepted.
            if (Vertices.Count >= 2 && Vertices[Vertices.Count - 2] != coordinates)
            {
                AddVertex(coordinates);
                vertexAdded = true;
            }
            return vertexAdded;
        }

        public virtual int VertexCount
        {
            // Counts vertices across all polylines, not polylines.
            get { return Vertices.Count; }
        }

        #endregion

        #region import.export.KML

        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            // Color32 is given alpha, blue, green and red in that order, matching KML's aabbggrr
            // layout. The id joins "lineStyle" with startStyleId, so 3 gives "lineStyle3", which
            // each placemark references as "#lineStyle3".
            var lineStyle = new Style
            {
                Id = "lineStyle" + startStyleId,
                Line = new LineStyle
                {
                    Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
                    Width = LineThickness,
                    LabelVisibility = ShowDistances
                }
            };
            styles = new List<Style> { lineStyle };
            var folder = new Folder { Name = string.IsNullOrEmpty(DisplayName) ? "Polyline" : DisplayName };
            var utmZone = string.Format("{0}{1}", UtmZone, UtmNs);
            var styleUri = new Uri("#" + lineStyle.Id, UriKind.Relative);
            var polylineCount = PolylineIndices.Count;
            // One placemark per start entry, so an overlay whose vertices have no start entries
            // produces an empty folder.
            for (var iPolyline = 0; iPolyline < polylineCount; iPolyline++)
            {
                var points = GetPolylinePoints(iPolyline, out var values);
                //create a placemark for the shape and add it to the folder
                var shape = new Placemark
                {
                    StyleUrl = styleUri,
                    Geometry = CreateKmlLineString(points, values, utmZone)
                };
                var name = GetPolylineName(iPolyline);
                if (polylineCount == 0)
                {
                    shape.Name = name;
                }
                else
                {
                    // Each placemark name gets the one-based polyline number as a suffix, because
                    // GetPolylineName returns the same name for every polyline.
                    shape.Name = FileIoHelpers.RestrictNameLengthAndAlwaysAddSuffix(name, iPolyline + 1,200, "unknown");
                }
                folder.AddFeature(shape);
            }
            return folder;
        }

        #endregion

        #region import.export.Shapefile

        public virtual List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            // Default labels are the display name plus a one-based number, one per start entry,
            // such as "Fence 1" and "Fence 2".
            return GetShapesNamed(ref featureSet, csvExportMode, PolylineIndices.Select((val, i) => $"{DisplayName} {i + 1}"));
        }

        public List<IFeature> GetShapesNamed(ref FeatureSet featureSet, CsvExportMode csvExportMode, IEnumerable<string> names)
        {
            var namesList = names?.ToList();
            // A new feature set gets Layer, Color and Label columns and a projection chosen by the
            // mode; other modes throw here. A feature set passed in is appended to as is, and any
            // mode other than LatLon then takes the UTM coordinate path below.
            if (featureSet == null)
            {
                featureSet = new FeatureSet(FeatureType.Line);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Label", typeof(string)));
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                }
                // Z coordinates are enabled so that the elevations set below are kept.
                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Z;
            }

            var utmZoneNS = $"{UtmZone}{UtmNs}";
            var coordinates = csvExportMode == CsvExportMode.LatLon
                ? GetShapeCoordinatesLatLon(utmZoneNS, Vertices)
                : GetShapeCoordinates(Vertices);
            // Only vertices with a stored elevation get Z overwritten; the rest keep whatever the
            // coordinate helper produced.
            for (var i = 0; i < Vertices.Count; i++)
            {
                var value = GetVertexValue(i);
                if (value.HasValue)
                {
                    coordinates[i].Z = value.Value;
                }
            }

            var shapes = new List<IFeature>();
            var polylineCount = PolylineIndices.Count;
            for (var i = 0; i < polylineCount; i++)
            {
                var firstVertex = PolylineIndices[i];
                var lastVertex = i < polylineCount - 1 ? PolylineIndices[i + 1] - 1 : Vertices.Count - 1;
                // The polyline's own slice of the shared coordinate list uses the same range rule
                // as PolylineIndices.
                var lineString = new DotSpatial.Topology.LineString(coordinates.GetRange(firstVertex, lastVertex - firstVertex + 1));
                var shape = featureSet.AddFeature(lineString);
                shape.DataRow.BeginEdit();
                shape.DataRow[0] = DisplayName;
                shape.DataRow[1] = FormatColor(LineColor);
                // When fewer names than polylines are given, the remaining labels are empty.
                shape.DataRow[2] = i < namesList?.Count ? namesList[i] : string.Empty;
                shape.DataRow.EndEdit();
                shapes.Add(shape);
            }
            return shapes;
        }

        /// <summary>
        /// imports polyline
        /// </summary>
        /// <param name="featureSet"></param>
        /// <returns>Number of features imported</returns>
        public int ImportShapes(IFeatureSet featureSet)
        {
            // Data is reprojected to WGS84 when DotSpatial can do so. Otherwise it is accepted
            // only if its extent already fits longitude ±180 and latitude ±90, and any other
            // extent throws before the lists are cleared.
            var sourceCoordinates = KnownCoordinateSystems.Geographic.World.WGS1984;
            if (featureSet.CanReproject)
            {
                featureSet.Reproject(sourceCoordinates);
            }
            else if (Math.Abs(featureSet.Extent.MaxX) <= 180 && Math.Abs(featureSet.Extent.MinX) <= 180 &&
                     Math.Abs(featureSet.Extent.MaxY) <= 90 && Math.Abs(featureSet.Extent.MinY) <= 90)
            {
                //already good
            }
            else
            {
                throw new Exception("Unknown coordinate system.");
            }

            var colorColumn = Import.FindColumn(featureSet.DataTable.Columns, new[] { "Color", "Colour" });
            var polylineCount = 0;
            var features = featureSet.Features;
            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            
            int currentIndex = 0;
            var simplify = MessageBoxResult.None;
            foreach (var feature in features)
            {
                var row = feature.DataRow;
                // Set once per feature, so the last feature's colour is the one that stays.
                LineColor = Import.ReadColor(row, colorColumn);
                // Each part of a multi-part feature becomes its own polyline, starting at the
                // running vertex count.
                foreach (var shape in feature.ShapeIndex.Parts)
                {
                    var coordinates = new List<Coordinate>();
                    coordinates.AddRange(((IEnumerable<Coordinate>)feature.Coordinates).ToList().GetRange(shape.PartOffset, shape.NumVertices));
                    PolylineIndices.Add(currentIndex);
                    var allCoordinatesList = new List<Point3D>();
                    var coordinatesList = coordinates.Select(c => new Point3D(c.X, c.Y, c.Z)).ToList();
                    foreach (var coordinate in coordinatesList)
                    {
                        var lat = coordinate.X;
                        var lon = coordinate.Y;
                        if (UtmZone < 0)
                        {
                            UtmZone = CoordsConvert.GetUtmZone(lon, lat);
                            UtmNs = CoordsConvert.GetUtmNS(lon, lat);
                        }

                        var vertex = CoordsConvert.ConvertLlToUtm(lon, lat, UtmZone, UtmNs);
                        // A missing (NaN) Z becomes 0 rather than a null value.
                        var point = new Point3D(vertex.X, vertex.Y, double.IsNaN(coordinate.Z)? 0: coordinate.Z);
                        allCoordinatesList.Add(point);
                    }

                    const double tolerance = 0.001;//meters
                    const int maxPointCount = 128;
                    // Every part is thinned at 1 mm. Parts of 128 points or more trigger one
                    // question per import, and that answer is reused for later parts.
                    var simplified3D = LineSimplifier.DouglasPeuckerReduction3D(allCoordinatesList, tolerance);
                    if (allCoordinatesList.CountIsGreaterOrEqualTo(maxPointCount))
                    {
                        if (simplify == MessageBoxResult.None)
                        {
                            simplify = MessageBoxHelper.ShowResult(
                                "This line appears very detailed, having many points. Would you like to simplify it?" +
                                Environment.NewLine + "Choosing 'No' may overload SOLRORA Design, making it sluggish.",
                                "Simplify Line?", MessageBoxButton.YesNo);
                        }
                        if (simplify == MessageBoxResult.Yes)
                        {
                            var simplifyTolerance = 0.01;
                            // On Yes, the tolerance starts at 0.01 and doubles (0.01, 0.02, 0.04,
                            // …) until 128 or fewer points remain. If the 1 mm result is already
                            // small enough, the loop does not run.
                            while (simplified3D.Count > maxPointCount)
                            {
                                simplified3D = LineSimplifier.DouglasPeuckerReduction3D(allCoordinatesList, simplifyTolerance);
                                simplifyTolerance += simplifyTolerance;
                            }
                        }
                    }
                    
                    foreach (var location in simplified3D)
                    {
                        Vertices.Add(location.ToPoint());
                        Values.Add(location.Z);
                        currentIndex++;
                    }

                    polylineCount++;
                }
            }

            // Returns the number of parts imported, not the number of features.
            return polylineCount;
        }

        public int ImportShapes(IEnumerable<Element> elements)
        {
            // Styles are read from the first LineString whose parent is a Placemark, and the
            // search stops once ReadStyle returns true. Each LineString becomes one polyline, with
            // its altitude as the vertex value.
            var styles = elements.OfType<Style>();
            var lineStrings = elements.OfType<LineString>();
            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            var vertexIndex = 0;
            var count = 0;
            var styleSet = false;
            foreach (var lineString in lineStrings)
            {
                if (!styleSet)
                {
                    if (lineString.Parent is Placemark placemark)
                    {
                        styleSet = ReadStyle(placemark,styles);
                    }
                }
                PolylineIndices.Add(vertexIndex);
                foreach (var coordinates in lineString.Coordinates)
                {
                    if (UtmZone < 0)
                    {
                        UtmZone = CoordsConvert.GetUtmZone(coordinates.Latitude, coordinates.Longitude);
                        UtmNs = CoordsConvert.GetUtmNS(coordinates.Latitude, coordinates.Longitude);
                    }
                    var vertex = CoordsConvert.ConvertLlToUtm(coordinates.Latitude, coordinates.Longitude, UtmZone, UtmNs);
                    Vertices.Add(vertex);
                    Values.Add(coordinates.Altitude);
                    vertexIndex++;
                }
                count++;
            }

            return count;
        }

        private bool readStyle(Style style)
        {
            // Width is clamped to the range 0 to OverlayEditor.MaxLineThicknesses. It returns true
            // only when a colour is present, and that colour is made opaque because FromRgb drops
            // alpha.
            if (style?.Line != null)
            {
                if (style.Line.Width != null)
                {
                    LineThickness = style.Line.Width.Value;
                    if (LineThickness < 0)
                    {
                        LineThickness = 0;
                    }
                    else if (LineThickness > OverlayEditor.MaxLineThicknesses)
                    {
                        LineThickness = OverlayEditor.MaxLineThicknesses;
                    }
                }
                if (style.Line.Color != null)
                {
                    var c = style.Line.Color.Value;
                    LineColor = Color.FromRgb(c.Red, c.Green, c.Blue);
                    return true;
                }
            }

            return false;
        }

        public virtual string GetPolylineName(int polyline)
        {
            // The index is ignored, so every polyline gets the same name; callers add numbers to
            // tell them apart.
            return string.IsNullOrEmpty(DisplayName)
                ? "Polyline"
                : DisplayName;
        }

        public virtual List<Point> GetPolylinePoints(int polyline, bool asLatLon = false)
        {
            // Returns null for an out-of-range index, including any index when there are no start
            // entries.
            if (polyline < 0 || polyline >= PolylineIndices.Count)
            {
                return null;
            }
            var firstVertex = PolylineIndices[polyline];
            var lastVertex = polyline < PolylineIndices.Count - 1 ? PolylineIndices[polyline + 1] - 1 : Vertices.Count - 1;
            // GetRange returns a new list, so the conversion below replaces points in that copy
            // and leaves Vertices unchanged.
            var points = Vertices.GetRange(firstVertex, lastVertex - firstVertex + 1);
            if (asLatLon)
            {
                var utmZone = $"{UtmZone}{UtmNs}";
                double lat = 0, lon = 0;
                for (var i = 0; i < points.Count; i++)
                {
                    // Passes Y (northing) before X (easting) and stores the result as (longitude,
                    // latitude), so X holds longitude.
                    CoordsConvert.IUTM2LatLon(points[i].Y, points[i].X, utmZone, ref lat, ref lon);
                    points[i] = new Point(lon, lat);
                }
            }

            return points;
        }

        /// <summary>
        /// returns polyline with elevation if avaialbe
        /// </summary>
        /// <param name="polyline"></param>
        /// <param name="values"></param>
        /// <param name="asLatLon"></param>
        /// <returns></returns>
        public virtual List<Point> GetPolylinePoints(int polyline, out List<double?> values, bool asLatLon = false)
        {
            // Values line up with the returned points by position, with null where Values is
            // shorter than Vertices. The range is worked out again because the first overload
            // returns only the points.
            values = null;
            var points = GetPolylinePoints(polyline, asLatLon);
            if (points != null)
            {
                values = new List<double?>(points.Count);
                var firstVertex = PolylineIndices[polyline];
                var lastVertex = polyline < PolylineIndices.Count - 1 ? PolylineIndices[polyline + 1] - 1 : Vertices.Count - 1;
                for (var i = firstVertex; i <= lastVertex; i++)
                {
                    values.Add(GetVertexValue(i));
                }
            }

            return points;
        }

        public IEnumerable<XYZPoint> GetPolylinePointsWithZ(int polyline, bool asLatLon = false)
        {
            // Missing elevations become 0 here. An out-of-range index returns null.
            var points = GetPolylinePoints(polyline, out var values, asLatLon);
            if (points != null)
            {
                var result = new List<CommonLib.HelperCode.XYZPoint>(points.Count);
                for (var i = 0; i < points.Count; i++)
                {
                    result.Add(new CommonLib.HelperCode.XYZPoint(points[i].X, points[i].Y, values[i] == null? 0 : values[i].Value));
                }
                return result;
            }
            return null;
        }

        public virtual List<List<Point>> GetPolylines(out List<List<double?>> values)
        {
            // The two output lists stay parallel: entry i of values belongs to entry i of the
            // returned polylines.
            var polylineCount = PolylineIndices.Count;
            var polylines = new List<List<Point>>(polylineCount);
            values = new List<List<double?>>(polylineCount);
            for (var i = 0; i < polylineCount; i++)
            {
                List<double?> vs;
                var points = GetPolylinePoints(i, out vs);
                if (points != null)
                {
                    polylines.Add(points);
                    values.Add(vs);
                }
            }
            return polylines;
        }

        public double? GetElevation(Point point)
        {
            if (ElevationLayers == null)
            {
                return null;
            }

            // Layers are tried in collection order, and the first active real surface that yields
            // a value wins, so order sets priority. Each item is expected to be an
            // ElevationLayerVariables.
            foreach (var layer in ElevationLayers)
            {
                var elevationLayer = layer as ElevationLayerVariables;
                if (elevationLayer.IsActiveRealSurface)
                {
                    var result = elevationLayer.GetElevation(point, true);
                    if (result.HasValue)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        public double? GetSegmentSlope(int vertex1, int vertex2)
        {
            if (vertex1 < 0 || vertex1 >= Vertices.Count)
            {
                return null;
            }

            if (vertex2 < 0 || vertex2 >= Vertices.Count)
            {
                return null;
            }

            var point1 = Vertices[vertex1];
            var point2 = Vertices[vertex2];
            // Uses the planar distance between the two vertices. Elevations come from the
            // elevation layers, not from Values.
            var dist = (point1 - point2).Length;
            if (dist == 0)
            {
                return null;
            }

            var elevation1 = GetElevation(point1);
            var elevation2 = GetElevation(point2);
            if (!elevation1.HasValue || !elevation2.HasValue)
            {
                return null;
            }

            // Gives percent slope, positive when the ground falls from vertex1 to vertex2.
            // Example: 100 m apart with elevations 50 then 48 gives -(48-50)/100*100 = 2.
            return -(elevation2.Value - elevation1.Value) / dist * 100;
        }

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', 
            bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            // This is an iterator, so nothing runs until the result is enumerated, and an
            // unsupported mode throws at the first vertex rather than at the call.
            var utmZone = $"{UtmZone}{UtmNs}";
            double lat = 0, lon = 0;
            var culture = useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
            var header = (csvExportMode == CsvExportMode.Utm ? "Easting" + delimiter + "Northing" : "Longitude" + delimiter + "Latitude")
                         + delimiter + "Elevation (" + Units.CurrentLengthUnitAbbreviation()+")";
            if (includeHeaders)
            {
                yield return header;
            }
            var polylineCount = PolylineIndices.Count;
            for (var iPolyline = 0; iPolyline < polylineCount; iPolyline++)
            {
                // Two empty lines separate polylines; the text importer reads an empty line as the
                // start of a new polyline.
                if (iPolyline > 0)
                {
                    yield return string.Empty;
                    yield return string.Empty;
                }
                var firstVertex = PolylineIndices[iPolyline];
                var lastVertex = iPolyline < polylineCount - 1 ? PolylineIndices[iPolyline + 1] - 1 : Vertices.Count - 1;
                for (var i = firstVertex; i <= lastVertex; i++)
                {
                    var point = Vertices[i];
                    var value = GetVertexValue(i);
                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZone, ref lat, ref lon);
                        // point is a copy of the stored struct, so overwriting X and Y does not
                        // change Vertices.
                        point.X = lon;
                        point.Y = lat;
                    }
                    else if (csvExportMode != CsvExportMode.Utm)
                    {
                        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                    }
                    var line = point.X.ToString(culture) + delimiter.ToString()
                               + point.Y.ToString(culture);
                    // The elevation column, converted from metres to the chosen unit, is written
                    // only when a value exists. Otherwise the line ends after the second
                    // coordinate, with no trailing delimiter.
                    if (value != null)
                    {
                        line += delimiter.ToString();
                        line += Units.Meters2ChosenLengthUnits(value.Value).ToString(culture);
                    }
                    yield return line;
                }
            }
        }

        #endregion import.export

        #region .txt utm

        public int ImportShapes(string filePath)
        {
            string[] lines = null;
            try
            {
                // Any read failure leaves lines null and surfaces as the "file is empty" exception
                // below.
                lines = File.ReadAllLines(filePath);
            }
            catch {}
            if (lines == null || lines.Length == 0)
            {
                throw new Exception("file is empty");
            }
            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            var vertexIndex = 0;
            var curveCount = 0;
            var isNew = true;
            foreach (var line in lines)
            {
                // Only truly empty lines break polylines, and several in a row give a single
                // break. A line of spaces splits into one column and is skipped like any other
                // short row.
                if (string.IsNullOrEmpty(line))
                {
                    isNew = true;
                    continue;
                }
                var columns = line.Split(',');
                if (columns.Length < 2)
                {
                    continue;
                }

                var value = (double?)null;
                // Numbers are parsed with the current culture. Rows whose first two columns do not
                // parse, such as a header, are skipped without starting a polyline.
                if (double.TryParse(columns[0], out var easting) && double.TryParse(columns[1], out var northing))
                {
                    if (UtmZone < 0)
                    {
                        UtmZone = CoordsConvert.GetUtmZone(northing, easting);
                        UtmNs = CoordsConvert.GetUtmNS(northing, easting);
                    }
                    // A third column, if it parses as a number, is the elevation in the chosen
                    // length unit, as GetCsvString writes it. Otherwise the vertex has a null value.
                    if (columns.Length >= 3 && double.TryParse(columns[2], out var elevation))
                    {
                        value = Units.ChosenLengthUnits2Meters(elevation);
                    }

                    if (isNew)
                    {
                        PolylineIndices.Add(vertexIndex);
                        curveCount++;
                        isNew = false;
                    }
                    Vertices.Add(CoordsConvert.ConvertLlToUtm(northing, easting, UtmZone, UtmNs));
                    Values.Add(value);
                    vertexIndex++;
                }
            }
            return curveCount;
        }
        #endregion .txt utm

        #region import.export.csv

        public int ImportShapes(List<XYZPoint> points)
        {
            // Throws when the list is null or when PolyLineUtils.Length reports 0 for it.
            if (points == null || PolyLineUtils.Length(points) == 0)
            {
                throw new Exception("file is empty");
            }
            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            var vertexIndex = 0;
            var curveCount = 0;
            var isNew = true;
            foreach (var point in points)
            {
                if (UtmZone < 0)
                {
                    UtmZone = CoordsConvert.GetUtmZone(point.Y, point.X);
                    UtmNs = CoordsConvert.GetUtmNS(point.Y, point.X);
                }
                double? value = point.Z;

                // isNew is never set back to true, so all points form a single polyline and the
                // method returns 1. Points are stored as given, without zone conversion.
                if (isNew)
                {
                    PolylineIndices.Add(vertexIndex);
                    curveCount++;
                    isNew = false;
                }
                Vertices.Add(point.ToPoint());
                Values.Add(value);
                vertexIndex++;
            }
            return curveCount;
        }

        #endregion import.export.csv

        #region dxf

        public int ImportShapes(IEnumerable<EntityObject> elements)
        {
            // Lightweight polylines, then 3D polylines, then line segments are appended in that
            // order. They share the running vertex index and count through ref, so each group
            // continues where the previous one ended.
            var lwPolyLines = elements.OfType<LwPolyline>().ToList();
            var polyLines = elements.OfType<netDxf.Entities.Polyline>().ToList();
            var lineSegments = elements.OfType<Line>().ToList();

            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();

            var vertexIndex = 0;
            var count = 0;
            importShapes(lwPolyLines, ref vertexIndex, ref count);
            importShapes(polyLines, ref vertexIndex, ref count);
            importShapes(lineSegments, ref vertexIndex, ref count);
            return count;
        }

        private void importShapes(List<LwPolyline> elements, ref int vertexIndex, ref int count)
        {
            // Only X and Y are taken from lightweight polylines, so their vertices get null
            // elevations.
            foreach (var lwPolyLine in elements)
            {
                // Lightweight polylines need at least 2 vertices, one of them with both
                // coordinates non-zero. They are thinned at 0.01 and each vertex gets a null value.
                if (lwPolyLine.Vertexes.Any() && lwPolyLine.Vertexes.CountIsGreaterOrEqualTo(2) && lwPolyLine.Vertexes.Any(v => v.Position.X != 0 && v.Position.Y != 0))
                {
                    var points =
                        LineSimplifier.DouglasPeuckerReduction(lwPolyLine.Vertexes
                            .Select(v => new Point(v.Position.X, v.Position.Y)).ToList(), 0.01);
                    PolylineIndices.Add(vertexIndex);
                    foreach (var point in points)
                    {
                        Vertices.Add(new Point(point.X, point.Y));
                        Values.Add(null);
                        vertexIndex++;
                    }
                    count++;
                }
            }
        }

        private void importShapes(List<netDxf.Entities.Polyline> elements, ref int vertexIndex, ref int count)
        {
            foreach (var polyLine in elements)
            {
                // Spline frame control points are left out, and at least two remaining vertices
                // are required. The rest are thinned in 3D at 0.01, and their Z is kept as the
                // elevation.
                var vertexes = polyLine.Vertexes.Where(v => v.Flags != VertexTypeFlags.SplineFrameControlPoint);
                if (vertexes.Any() && vertexes.CountIsGreaterOrEqualTo(2))
                {
                    var points =
                        LineSimplifier.DouglasPeuckerReduction3D(vertexes
                            .Select(v => new CommonLib.HelperCode.XYZPoint(v.Position.X, v.Position.Y, v.Position.Z)).ToList(), 0.01);
                    PolylineIndices.Add(vertexIndex);
                    foreach (var point in points)
                    {
                        Vertices.Add(new Point(point.X, point.Y));
                        Values.Add(point.Z);
                        vertexIndex++;
                    }
                    count++;
                }
            }
        }

        private void importShapes(List<netDxf.Entities.Line> elements, ref int vertexIndex, ref int count)
        {
            // Segments are not joined: each line becomes a two-vertex polyline, so three segments
            // give three polylines and six vertices.
            foreach (var lineSegment in elements)
            {
                // we don't really have good functions to check as we go along for the first polyline index yet so this way it is
                PolylineIndices.Add(vertexIndex);
             
                Vertices.Add(new Point(lineSegment.StartPoint.X, lineSegment.StartPoint.Y));
                Values.Add(lineSegment.StartPoint.Z);
                vertexIndex++;
                
                Vertices.Add(new Point(lineSegment.EndPoint.X, lineSegment.EndPoint.Y));
                Values.Add(lineSegment.EndPoint.Z); 
                vertexIndex++;
                count++;
            }
        }
        #endregion dxf

        #region pctxyz

        public int ImportPctxyzShapes(string filePath)
        {
            var list = XYZPointHelpers.LoadPctXyzList(filePath);
            CoordsConvert converter = null;
            string converterUtmZoneNs = null;
            string newZoneNs = null;

            // The file's zone is adopted when this overlay has none (negative) and the file has a
            // positive one.
            if (UtmZone < 0 && list.UtmZone > 0)
            {
                UtmZone = list.UtmZone;
                UtmNs = list.UtmNS;
            }
            // Points are converted through latitude and longitude only when the file names a zone
            // that differs from this overlay's. For example, a file in 33N loaded into 32N is
            // converted, while a file with zone 0 is kept as is.
            var needToConvert = list.UtmZone > 0 && (list.UtmZone != UtmZone || list.UtmNS != UtmNs);
            
            if (needToConvert)
            {
                converterUtmZoneNs = list.UtmZone + list.UtmNS;
                converter = new CoordsConvert
                {
                    UTMZone = UtmZone
                };
            }

            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            // The single start entry is added only for more than one point, so a one-point file
            // leaves a vertex without a start and the method returns 0.
            if (list.XYZPoints.Count > 1)
            {
                PolylineIndices.Add(0);
            }
            foreach (var pointXYZ in list.XYZPoints)
            {
                var v = pointXYZ.X;
                var h = pointXYZ.Y;
                var z = pointXYZ.Z;
                double lat = 0, lon = 0;
                if (needToConvert)
                {
                    CoordsConvert.IUTM2LatLon(h, v, converterUtmZoneNs, ref lat, ref lon);
                    converter.ILatLon2UTM(lat, lon, ref h, ref v, ref newZoneNs);
                }
                Vertices.Add(new Point(v, h));
                Values.Add(z);
                if (UtmZone < 0)
                {
                    UtmZone = list.UtmZone;
                    UtmNs = list.UtmNS;
                }
            }
            return PolylineIndices.Count;
        }
        #endregion pctxyz

        #region FieldLevel Xml Section Lines

        public int ImportFieldLevelXmlSectionLines(string filePath)
        {
            List<TrimbleDotGpsLib.FieldLevelXml.SectionLine> sectionLines;
            try
            {
                // A file that fails to load is logged and reported to the user, and the method
                // returns 0 before the lists are cleared, so the current geometry stays.
                sectionLines = TrimbleDotGpsLib.FieldLevelXml.TrimbleFieldLevelXmlHelpers.LoadSectionLines(filePath);
            }
            catch (Exception e)
            {
                CommonLib.Telemetry.TrackException(e, true);
                MessageBoxHelper.Show("It looks like the file isn't valid. The error message was: " + e.Message);
                return 0;
            }
            
            string converterUtmZoneNs = null;
            var converter = new CoordsConvert
            {
                UTMZone = UtmZone
            };

            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            var sectionLinesCount = 0;
            foreach (var sectionLine in sectionLines)
            {
                // Lines with one point or none are skipped. sectionLinesCount counts vertices
                // added so far, which makes it the start index of the next line.
                if (sectionLine.Line.Count > 1)
                {
                    PolylineIndices.Add(sectionLinesCount);
                    var first = true;
                    foreach (var pointXYZ in sectionLine.Line)
                    {
                        var lon = pointXYZ.X;
                        var lat = pointXYZ.Y;
                        var z = pointXYZ.Z;
                        var lon2 = pointXYZ.Y;
                        var lat2 = pointXYZ.X;
                        // The zone is chosen from the first point of a line only while UtmZone is
                        // negative. The hemisphere is "N" when the point's Y is positive and "S"
                        // otherwise.
                        if (first && UtmZone < 0)
                        {
                            UtmZone = CoordsConvert.GetUtmZone(new Point(lat2,lon2));
                            converter.UTMZone = UtmZone;
                            UtmNs = lon2 > 0 ? "N" : "S";
                        }

                        // The converter writes its output into lat and lon, replacing the values
                        // read above, and the vertex is stored as (lon, lat).
                        converter.ILatLon2UTM(lon2, lat2, ref lat, ref lon, ref converterUtmZoneNs);
                        Vertices.Add(new Point(lon, lat));
                        Values.Add(z);
                        sectionLinesCount++;
                        first = false;
                    }
                }
            }
            return PolylineIndices.Count;
        }
        #endregion FieldLevel Xml Section Lines

        #region smoothing

        public void Smooth(int smoothStrength, double simplifyToleranceInMeters)
        {
            // The first call after an edit snapshots the current polylines. Every later call
            // starts from that snapshot, so the result depends only on the two parameters, not on
            // earlier smoothing.
            var originalPolyLines = OriginalLines;
            if (!originalPolyLines.Any())
            {
                if (!PolylineIndices.Any())
                {
                    return;
                }
                var polylineCount = PolylineIndices.Count;
                for (var iPolyline = 0; iPolyline < polylineCount; iPolyline++)
                {
                    var points = GetPolylinePoints(iPolyline);
                    if (points != null)
                    {
                        OriginalLines.Add(points.ToArray());
                    }
                }
                originalPolyLines = OriginalLines;
            }
            var polyLines = new List<Point[]>();
            if (smoothStrength == 0 && simplifyToleranceInMeters == 0)
            {
                // Zero strength and zero tolerance restore the snapshot unchanged, which undoes
                // any earlier smoothing.
                polyLines = OriginalLines;
            }
            else
            {
                foreach (var originalPoints in originalPolyLines)
                {
                    // Each line goes through LimitSegmentLength(2) before SmoothPointsTwoWay,
                    // which gets the strength as a fraction in both directions.
                    var points = originalPoints.LimitSegmentLength(2).ToArray();
                    PolyLineUtils.SmoothPointsTwoWay(ref points, smoothStrength / 100.0,
                        smoothStrength / 100.0);
                    if(simplifyToleranceInMeters > 0 && points.Length > 3){ // don't simplify lines with 3 points or less
                        // A line whose first and last points are equal is treated as a ring and
                        // simplified with the ring variant.
                        if(points[0] == points[points.Length - 1]){
                            points = LineSimplifier.DouglasPeuckerRingReduction(points.ToList(), simplifyToleranceInMeters).ToArray();
                        } else {
                            points = LineSimplifier.DouglasPeuckerReduction(points.ToList(), simplifyToleranceInMeters).ToArray();
                        }
                    }
                    polyLines.Add(points);
                }
            }
            Vertices.Clear();
            PolylineIndices.Clear();
            // Values is cleared and not refilled, so elevations are lost after smoothing until an
            // undo restores a saved state.
            Values.Clear();
            var vertexIndex = 0;
            for (var i = 0; i < polyLines.Count; i++)
            {
                var points = polyLines[i];
                // Lines left with fewer than two points are dropped and get no start entry.
                if (points.Length >= 2)
                {
                    PolylineIndices.Add(vertexIndex);
                    for (var j = 0; j < points.Length; j++)
                    {
                        Vertices.Add(points[j]);
                        vertexIndex++;
                    }
                }
            }

            // Only "Geometry" is notified here; the SmoothStrength and DPTolerance setters raise
            // the Vertices notification themselves.
            OnPropertyChanged("Geometry");
        }
#endregion smoothing

        public Drawing GetDrawing()
        {
            var polylineCount = PolylineIndices.Count;
            var border = new StreamGeometry();
            using (var writer = border.Open())
            {
                // Each polyline becomes an open, unfilled figure. Removing the first point is
                // allowed because GetPolylinePoints returns a copy, and that point has already
                // been used as the figure start.
                for (var iPolyline = 0; iPolyline < polylineCount; iPolyline++)
                {
                    var polyline = GetPolylinePoints(iPolyline, false);
                    if (polyline != null)
                    {
                        writer.BeginFigure(polyline.First(), false, false);
                        polyline.RemoveAt(0);
                        writer.PolyLineTo(polyline, true, true);
                    }
                }
            }
            // Freezing makes the geometry and the drawing read-only, which also lets WPF share
            // them across threads.
            border.Freeze();
            var drawing = new GeometryDrawing
            {
                Geometry = border
            };
            var thickness = LineThickness;
            // Unless real-unit width is set, the thickness is multiplied by the editor's
            // GetPixelWidth(). A thickness of 2 with a pixel width of 0.5 gives a pen 1 unit wide.
            if (Editor is OverlayEditor overlayEditor && !UseRealUnitWidth)
            {
                thickness *= overlayEditor.GetPixelWidth();
            }

            drawing.Pen = new Pen(LineBrush, thickness)
            {
                LineJoin = PenLineJoin.Bevel
            };
            drawing.Freeze();
            return drawing;
        }

        private void resetSmoothing()
        {
            // The fields are written directly because the setters would run Smooth again in Edit
            // mode; the notifications still update bindings to show 0.
            _originalLines.Clear();
            _smoothStrength = 0;
            _dPTolerance = 0;
            OnPropertyChanged(nameof (SmoothStrength));
            OnPropertyChanged(nameof (DPTolerance));
        }

        public static PolylineOverlay CreatePolyline(List<List<XYZPoint>> pathsWithElevation, int columnCount, int rowCount,
            int utmZone, string utmNs, string displayName)
        {
            var polyLine = new PolylineOverlay();
            var currentIndex = 0;
            foreach (var path in pathsWithElevation)
            {
                // Paths with fewer than two points are skipped, and the method returns null when
                // no path qualifies. Values stay aligned because each kept path adds its Z for
                // every point.
                if (path.Count >= 2)
                {
                    polyLine.PolylineIndices.Add(currentIndex);
                    polyLine.Vertices.AddRange(path.Select(p => new Point(p.X, p.Y)).ToList());
                    foreach (var p in path)
                    {
                        polyLine.Values.Add(p.Z);
                    }

                    currentIndex += path.Count;
                }
            }

            if (polyLine.Vertices.Count == 0)
            {
                return null;
            }

            polyLine.UtmZone = utmZone;
            polyLine.UtmNs = utmNs;
            polyLine.DisplayName = displayName;
            polyLine.ShowAngles = false;
            polyLine.ShowDistances = false;
            return polyLine;
        }

        public override string TypeAndName
        {
            get
            {
                // A display name of Road gives Polyline "Road".
                return string.IsNullOrEmpty(DisplayName)
                    ? "Polyline"
                    : $"Polyline \"{DisplayName}\"";
            }
        }

        #region GeometryStatePolyline

        /// <summary>
        /// The smoothing parameters are added to the base geometry state so that undo restores them
        /// together with the vertices.
        /// </summary>
        public class GeometryStatePolyline : GeometryState
        {
            public int SmoothStrength { get; set; }
            public double DPTolerance { get; set; }
        }

        #endregion GeometryStatePolyline


        IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
        {
            // Yields nothing when there are no vertices, and one path per start entry otherwise,
            // with missing elevations written as 0.
            if (PolylineIndices == null || Vertices == null || !Vertices.Any())
            {
                yield break;
            }
            
            for (var polylineIndex = 0; polylineIndex < PolylineIndices.Count; polylineIndex++)
            {
                var lineworkPath = new LineworkPath
                {
                    Label = DisplayName,
                    LineColor = LineColor,
                    Width = LineThickness,
                    Path = GetPolylinePointsWithZ(polylineIndex).Select(p => new CommonLib.HelperCode.XYZPoint<double>(p.X,p.Y,p.Z)).ToList()
                };
                // The one-based number is added only when there is more than one polyline, for
                // example "Road [2]".
                if (PolylineIndices.Count > 1)
                {
                    lineworkPath.Label += $" [{(polylineIndex + 1)}]";
                }
                yield return lineworkPath;
            }
        }
    }
}
