/*
 * Holds a layer of polygon rings in UTM map coordinates and moves them to and from shapefiles,
 * KML, CSV text, PctXyz files and WPF drawings. All rings share one flat Vertices list, and
 * PolygonIndices holds the start index of each ring. Methods that slice out a ring take its end as
 * the next ring's start minus one, or the last vertex for the final ring. Imports rebuild both
 * lists, and geographic sources are converted into the layer's zone, which the first coordinate
 * picks while UtmZone is negative. Styling setters clear the cached brushes so they are rebuilt on
 * the next read, and a "Geometry" change notice follows most edits to the rings. Thumbviews are
 * rendered through a hidden MapControl with its own PolygonOverlayEditor, both built from the live
 * editor on first use.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using MapLib;
using Mapper;
using Shapes2DHelper;
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Serialization;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using IFeature = DotSpatial.Data.IFeature;
using LinearRing = SharpKml.Dom.LinearRing;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Polygon = DotSpatial.Topology.Polygon;
using Style = SharpKml.Dom.Style;
using Vector = SharpKml.Base.Vector;

namespace ControlOverlays.Models
{
	/// <summary>
	/// Members marked DataMember are persisted; the XmlIgnore members are derived or cached values
	/// that are rebuilt from them.
	/// </summary>
	[DataContract]
	public class PolygonOverlay : LayerVariables, IGeometryLayer, IExportToKml,
		IExportAsLinework, IExportToShapefile, IImportShapefile, IImportKml, IExportToCsv, IImportCsv, IImportPctxyz,
		IImportMultiplaneBoundary, IDrawing
	{
		public PolygonOverlay() : base()
		{
			_displayName = "Polygons";
			OverlayEditor.InitializeProperties(this, nameof(LineColor), nameof(LineThickness), nameof(FillColor),
				nameof(FillMode), nameof(ShowDistances), nameof(ShowAngles), nameof(ShowArea),
				nameof(DistancesInsidePolygon), nameof(TextSize));
		}

		public PolygonOverlay(List<Point> vertices) : this()
		{
			// The caller's list is stored as it is, not copied, so later edits through this
			// overlay also change that list.
			Vertices = vertices;
			// A single start index of 0 makes the whole list one ring; a null or empty list leaves
			// PolygonIndices empty, so the loops driven by PolygonIndices.Count (exports, drawing)
			// find no polygons.
			if (vertices != null && vertices.Count > 0)
				PolygonIndices.Add(0);
		}

		public PolygonOverlay(List<List<Point>> verticesList) : this()
		{
			List<Point> mVertices = new List<Point>();
			List<int> mFeatureIndices = new List<int>();

			// Running total of the points added so far, which is where the next ring starts; lists
			// of 4 and 3 points give seven vertices and PolygonIndices [0, 4].
			int vIndex = 0;

			for (int i = 0; i < verticesList.Count; i++)
			{
				mVertices.AddRange(verticesList[i]);

				// An empty inner list still adds a start index, equal to the next one; lists of 3,
				// 0 and 3 points give [0, 3, 3].
				mFeatureIndices.Add(vIndex);
				vIndex += verticesList[i].Count;
			}

			Vertices = mVertices;
			PolygonIndices = mFeatureIndices;
		}

		/// <summary>
		/// Used only by getRandomDotBrush to place its dot inside the tile.
		/// </summary>
		private Random _rand { get; } = new Random(DateTime.Now.TimeOfDay.Milliseconds);

		#region IPolygonOverlay Members

		#region Serialized Properties

		/// <summary>
		/// Every ring's points, back to back, in the UTM zone named by UtmZone and UtmNs; the
		/// closing point of a ring is not stored twice.
		/// </summary>
		[DataMember]
		public List<Point> Vertices { get; set; } = new List<Point>();

		/// <summary>
		/// Ascending start index of each ring in Vertices; with ten vertices and [0, 4, 7], ring 0
		/// is 0..3, ring 1 is 4..6 and ring 2 is 7..9.
		/// </summary>
		[DataMember]
		public List<int> PolygonIndices { get; set; } = new List<int>();

		private int _utmZone;

		/// <summary>
		/// The imports treat a negative zone as not yet chosen and take the zone of the first
		/// coordinate they read.
		/// </summary>
		[DataMember]
		public int UtmZone
		{
			get { return _utmZone; }
			set
			{
				_utmZone = value;
				OnPropertyChanged(nameof(UtmZone));
			}
		}

		private string _utmZoneNs = "S";

		/// <summary>
		/// Appended to the zone number to make the zone string used by the conversions, so zone 33
		/// with "S" gives "33S".
		/// </summary>
		[DataMember]
		public string UtmNs
		{
			get { return _utmZoneNs; }
			set
			{
				_utmZoneNs = value;
				OnPropertyChanged(nameof(UtmNs));
			}
		}

		private Color _lineColor = Colors.Blue;

		[DataMember]
		public Color LineColor
		{
			get { return _lineColor; }
			set
			{
				// Skipping equal values keeps the cached brush and avoids a change notice.
				if (_lineColor == value)
					return;

				_lineColor = value;
				// LineBrush builds a brush with the new color on its next read.
				_lineBrush = null;
				OnPropertyChanged(nameof(LineColor));
			}
		}

		private Brush _lineBrush;

		[XmlIgnore]
		public Brush LineBrush => _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor));

		private double _lineThickness = 2.0;

		[DataMember]
		public double LineThickness
		{
			get { return _lineThickness; }
			set
			{
				if (_lineThickness == value)
					return;

				_lineThickness = value;
				OnPropertyChanged(nameof(LineThickness));
			}
		}

		private Color _fillColor = Colors.Transparent;

		[DataMember]
		public Color FillColor
		{
			get { return _fillColor; }
			set
			{
				if (_fillColor == value)
					return;

				_fillColor = value;
				// FillColor and FillMode both feed FillBrush, so either change drops the cache.
				_fillBrush = null;
				OnPropertyChanged(nameof(FillColor));
			}
		}

		private PolygonFillMode _fillMode;

		[DataMember]
		public PolygonFillMode FillMode
		{
			get { return _fillMode; }
			set
			{
				if (_fillMode == value)
					return;

				_fillMode = value;
				_fillBrush = null;
				OnPropertyChanged(nameof(FillMode));
			}
		}

		private Brush _fillBrush;

		[XmlIgnore]
		public Brush FillBrush
		{
			get
			{
				if (_fillBrush != null)
					return _fillBrush;

				// Solid paints the fill color everywhere; Hatch and Dots draw it as a tiled
				// pattern over a transparent background.
				switch (FillMode)
				{
					case PolygonFillMode.Solid:
						_fillBrush = new SolidColorBrush(_fillColor);
						break;

					case PolygonFillMode.Hatch:
						_fillBrush = getHatchBrush(_fillColor, Colors.Transparent, 1.0);
						break;

					case PolygonFillMode.Dots:
						_fillBrush = getRandomDotBrush(_fillColor, Colors.Transparent);
						break;

					default:
						// Any PolygonFillMode value without a case here, including one read from
						// persisted data, makes the getter throw.
						throw new Exception($"The fill mode you were looking for ('{FillMode.ToString()}') does not seem to exist....");
				}

				return _fillBrush;
			}
		}

		/// <summary>
		/// Unlike the styling setters above, these setters raise a change notice even when the
		/// value does not change.
		/// </summary>
		private bool _showDistances = true;
		[DataMember]
		public bool ShowDistances { get { return _showDistances; } set { _showDistances = value; OnPropertyChanged(nameof(ShowDistances)); } }

		private bool _showAngles = true;
		[DataMember]
		public bool ShowAngles { get { return _showAngles; } set { _showAngles = value; OnPropertyChanged(nameof(ShowAngles)); } }

		private bool _showArea = true;
		[DataMember]
		public bool ShowArea { get { return _showArea; } set { _showArea = value; OnPropertyChanged(nameof(ShowArea)); } }

		private double _textSize = 12.0;
		[DataMember]
		public double TextSize { get { return _textSize; } set { _textSize = value; OnPropertyChanged(nameof(TextSize)); } }

		private bool _distancesInsidePolygon;
		[DataMember]
		public bool DistancesInsidePolygon { get { return _distancesInsidePolygon; } set { _distancesInsidePolygon = value; OnPropertyChanged(nameof(DistancesInsidePolygon)); } }

		#endregion Serialized Properties

		public const string MAPPER_ID_PREFIX = "PolygonOverlay";
		private string _mapperId;
		[XmlIgnore]
		public override string MapperId
		{
			get
			{
				// Built once from the prefix and Id on first read; a value set through the setter
				// replaces it.
				if (_mapperId == null)
					_mapperId = MAPPER_ID_PREFIX + Id.ToString();

				return _mapperId;
			}
			set { _mapperId = value; }
		}

		/// <summary>
		/// Set only by MoveVertex, so listeners of its "Vertex" notice can tell which point moved.
		/// </summary>
		protected int _lastModifiedVertex;

		[XmlIgnore]
		public int LastModifiedVertex { get { return _lastModifiedVertex; } }

		private MapControl _thumbviewMapControl_;
		[XmlIgnore]
		private MapControl _thumbviewMapControl
		{
			get
			{
				// The hidden control and its editor are created together; the zone is copied at
				// this moment, so later zone changes do not reach the control.
				if (_thumbviewMapControl_ == null)
				{
					_thumbviewMapControl_ = new MapControl()
					{
						UTMZone = UtmZone,
						UTMNS = UtmNs,
					};

					// This editor draws the overlay into the hidden control and is handed the live
					// editor as well.
					_thumbviewEditor = new PolygonOverlayEditor(_thumbviewMapControl_, this, Editor as PolygonOverlayEditor);
				}

				return _thumbviewMapControl_;
			}
		}
		[XmlIgnore]
		private PolygonOverlayEditor _thumbviewEditor { get; set; }

		protected override BitmapSource CreateThumbview(int width, int height)
		{
			// A cached bitmap of this size is reused; otherwise the overlay is drawn into the
			// hidden control and the result is cached.
			var cachedThumbview = base.GetCachedThumbview(width, height);
			if (cachedThumbview != null)
				return cachedThumbview;

			// RenderTargetBitmap needs a positive pixel size, so a zero size gives no thumbview.
			if (width == 0 || height == 0)
				return null;

			// The hidden editor is built from the live one, so there is nothing to render without
			// it.
			if (Editor == null)
				return null;

			MapControl mMapControl = _thumbviewMapControl;

			// Reading _thumbviewMapControl on the line before is what creates _thumbviewEditor, so
			// the order of these two steps matters.
			if (_thumbviewEditor == null)
				return null;

			Size size = new Size(width, height);
			// The control is never placed in a visible window, so it is measured and arranged by
			// hand to get a size before anything is drawn.
			mMapControl.Measure(size);
			mMapControl.Arrange(new Rect(size));
			mMapControl.UpdateLayout();

			// Clearing and then updating redraws the current geometry, so a thumbview made after
			// edits shows them.
			_thumbviewEditor.Clear();
			_thumbviewEditor.Update();

			mMapControl.ZoomToScaledExtent(1.2);

			// At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly width
			// by height pixels.
			RenderTargetBitmap bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height,
				96.0d, 96.0d, //DPI
				PixelFormats.Default);

			bitmap.Render(mMapControl);
			cachedThumbview = bitmap;
			if (cachedThumbview != null)
				base.SetCacheThumbview(cachedThumbview);

			return cachedThumbview;
		}

		#region IGeometryLayer Members

		/// <summary>
		/// Replaces the point in place; ring sizes stay the same, so PolygonIndices is untouched.
		/// </summary>
		public bool MoveVertex(int vertex, int feature, Point coordinates)
		{
			Vertices[vertex] = coordinates;
			_lastModifiedVertex = vertex;
			OnPropertyChanged("Vertex");
			return true;
		}

		public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
		{
			// Equal indices are rejected and nothing changes.
			if (vertex1 == vertex2)
				return false;

			// The new vertex joins the polygon of vertex1, so the PolygonIndices entries of the
			// polygons after it move up by one.
			int mPolygon = findPolygon(vertex1);
			// With PolygonIndices [0, 4], vertex1 = 2 and vertex2 = 3, the point goes in at index
			// 3 and the indices become [0, 5]; if vertex1 is outside Vertices, the point is
			// inserted but no index moves.
			Vertices.Insert(vertex2, newPoint);
			if (mPolygon >= 0)
				for (int i = mPolygon + 1; i < PolygonIndices.Count; i++)
					PolygonIndices[i]++;

			OnPropertyChanged("Geometry");
			return true;
		}

		public bool DeleteVertex(int index)
		{
			// Returns false without changes for an index outside Vertices.
			int mPolygon = findPolygon(index);
			if (mPolygon == -1)
				return false;

			int vStart = PolygonIndices[mPolygon];
			// With ten vertices and PolygonIndices [0, 4, 7], deleting index 5 finds ring 1 with
			// vStart 4, vEnd 6 and vCount 3.
			int vEnd = (mPolygon < PolygonIndices.Count - 1) ? PolygonIndices[mPolygon + 1] - 1 : Vertices.Count - 1;

			int vCount = vEnd - vStart + 1;

			int vRemoved;
			// A ring keeps at least three vertices. Deleting from a triangle or a smaller ring
			// removes the whole polygon: its vertices and its start index.
			if (vCount > 3)
			{
				Vertices.RemoveAt(index);
				vRemoved = 1;
			}
			else
			{
				// Removes every vertex of the ring, starting at vStart.
				Vertices.RemoveRange(vStart, vCount);
				vRemoved = vCount;

				PolygonIndices.RemoveAt(mPolygon);
				// Steps back so the loop below starts at the entry that slid into the removed
				// slot; in the example [0, 4, 7] becomes [0, 7] and then [0, 4].
				mPolygon--;
			}

			// Every later ring moves down by the number of points removed.
			for (int i = mPolygon + 1; i < PolygonIndices.Count; i++)
				PolygonIndices[i] -= vRemoved;

			OnPropertyChanged("Geometry");

			return true;
		}

		/// <summary>
		/// Linear scan over the rings; returns -1 for an index outside Vertices, and 0 when no
		/// starts are recorded, which counts the whole list as one ring.
		/// </summary>
		private int findPolygon(int vertexIndex)
		{
			if (vertexIndex < 0 || vertexIndex >= Vertices.Count)
				return -1;

			int pCount = PolygonIndices.Count;
			if (pCount == 0) // If we don't mark polygons, we have just one.
				return 0;

			for (int mPolygon = 0; mPolygon < pCount; mPolygon++)
			{
				int vStart = PolygonIndices[mPolygon];
				int vEnd = (mPolygon < pCount - 1) ? PolygonIndices[mPolygon + 1] - 1 : Vertices.Count - 1;

				if (vStart <= vertexIndex && vertexIndex <= vEnd)
					return mPolygon;
			}

			return -1;
		}

		public GeometryState GetGeometryState()
		{
			// Both lists are copied, so later edits do not change the snapshot.
			return new GeometryState()
			{
				Vertices = new List<Point>(Vertices),
				FeatureIndices = new List<int>(PolygonIndices),
			};
		}

		/// <summary>
		/// The existing lists are cleared and refilled rather than replaced, so any other holder of
		/// these list objects sees the restored geometry.
		/// </summary>
		public void ApplyGeometryState(GeometryState state)
		{
			Vertices.Clear();
			Vertices.AddRange(state.Vertices);

			PolygonIndices.Clear();
			PolygonIndices.AddRange(state.FeatureIndices);

			OnPropertyChanged("Geometry");
		}

		/// <summary>
		/// Reports no errors for any geometry.
		/// </summary>
		public GeometryValidityErrors IsGeometryValid()
		{
			return GeometryValidityErrors.None;
		}
		#endregion IGeometryLayer Members

		#region IVectors Members

		public Point GetVertex(int vertex)
		{
			return Vertices[vertex];
		}

		public int AddVertex(Point coordinates)
		{
			// The new point goes at the end of Vertices and so joins the last ring; the returned
			// value is its index.
			int index = Vertices.Count;
			Vertices.Add(coordinates);

			OnPropertyChanged("Geometry");
			return index;
		}

		public bool AddVertexUniqueButLast(Point coordinates)
		{
			bool addedCoordinates = false;
			// The point is compared with the second-to-last vertex, not the last one; with [A, B],
			// adding A is refused and adding B is accepted, and nothing is added while there are
			// fewer than two vertices.
			if (Vertices.Count >= 2 && Vertices[Vertices.Count - 2] != coordinates)
			{
				AddVertex(coordinates);
				addedCoordinates = true;
			}

			return addedCoordinates;
		}

		/// <summary>
		/// Reverses the vertex order within each ring. PolygonIndices is left as it is, since the
		/// ring sizes do not change.
		/// </summary>
		public void InvertVertexOrder()
		{
			if (Vertices == null)
				return;

			int vCount = Vertices.Count;

			Point[] mVertices = new Point[vCount];

			int pCount = PolygonIndices.Count;
			// Math.Max makes a list with no recorded starts count as one ring from index 0.
			for (int p = 0; p < Math.Max(pCount, 1); p++)
			{
				int vStart = (pCount == 0) ? 0 : PolygonIndices[p];
				int vEnd = (p < pCount - 1) ? PolygonIndices[p + 1] - 1 : vCount - 1;

				for (int i = vStart; i <= vEnd; i++)
					mVertices[vStart + vEnd - i] = Vertices[i];
			}

			Vertices.Clear();
			Vertices.AddRange(mVertices);

			OnPropertyChanged("Geometry");
		}

		public int VertexCount => Vertices.Count;

		#endregion IVectors Members

		#region I3DOverlay Members

		public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
		{
			// startStyleId makes the style id differ between layers; the caller receives the style
			// through styles and is expected to place it where the relative "#id" link can find
			// it.
			Style lineStyle = new Style { Id = "lineStyle" + startStyleId.ToString() };
			lineStyle.Line = new LineStyle
			{
				Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
				Width = LineThickness,
				LabelVisibility = ShowDistances
			};
			// Fill is off, so KML viewers show only the outline.
			lineStyle.Polygon = new PolygonStyle()
			{
				Fill = false,
			};

			Style fStyle = lineStyle;

			styles = new List<Style>() { fStyle };

			Folder fFolder = new Folder();
			fFolder.Name = (string.IsNullOrEmpty(DisplayName) == true) ? "Polygon" : DisplayName;

			string utmZoneString = string.Format("{0}{1}", UtmZone, UtmNs);
			Uri fStyleUri = new Uri("#" + fStyle.Id, UriKind.Relative);

			int pCount = PolygonIndices.Count;
			double lat = 0.0;
			double lon = 0.0;

			for (int p = 0; p < pCount; p++)
			{
				List<Point> polygonPoints = GetPolygonPoints(p);
				// KML rings are closed explicitly; GetPolygonPoints returns a copy, so adding the
				// closing point does not touch Vertices.
				if (polygonPoints[0] != polygonPoints[polygonPoints.Count - 1])
					polygonPoints.Add(polygonPoints[0]);

				LinearRing lRing = new LinearRing();
				lRing.Coordinates = new CoordinateCollection();

				foreach (var point in polygonPoints)
				{
					// Each point is taken back to latitude and longitude through the layer's zone
					// string.
					CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZoneString, ref lat, ref lon);
					Vector v = new Vector(lat, lon);
					lRing.Coordinates.Add(v);
				}

				// Each ring becomes its own placemark with only an outer boundary, so rings that
				// came in as KML holes go out as separate polygons.
				SharpKml.Dom.Polygon kPolygon = new SharpKml.Dom.Polygon() { OuterBoundary = new OuterBoundary() { LinearRing = lRing } };

				Placemark placemark = new Placemark() { StyleUrl = fStyleUri };
				placemark.Geometry = kPolygon;
				fFolder.AddFeature(placemark);
			}

			return fFolder;
		}

		/// <summary>
		/// Lazy iterator: rings are read from Vertices only as the caller enumerates.
		/// </summary>
		IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
		{
			if ((PolygonIndices != null) && (Vertices != null))
				for (int polygonIndex = 0; polygonIndex < PolygonIndices.Count; polygonIndex++)
				{
					var points = GetPolygonPoints(polygonIndex);
					// The double negation passes only a ring that is neither null nor empty.
					if (!(points?.Any() != true))
					{
						// Repeats the first point so each path is drawn closed; the points are a
						// copy, so Vertices is not changed.
						if (!points[0].Equals(points[points.Count - 1]))
							points.Add(points[0]);

						yield return new LineworkPath()
						{
							Label = DisplayName,
							LineColor = LineColor,
							Width = LineThickness,
							Path = points.Select(p => new XYZPoint<double>(p.X, p.Y, 0.0)).ToList(),
						};
					}
				}
		}

		#endregion I3DOverlay Members

		#region IExportToShapefile Members

		// IExportToShapefile Members

		public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
		{
			// Only a call with a null set creates the columns and projection; passing the returned
			// set to later calls appends their polygons to it.
			if (featureSet == null)
			{
				featureSet = new FeatureSet(FeatureType.Polygon);
				featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
				featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));

				if (csvExportMode == CsvExportMode.LatLon)
					featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
				else if (csvExportMode == CsvExportMode.Utm)
					featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
				else
					throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());

				featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
			}

			string utmZone = string.Format("{0}{1}", UtmZone, UtmNs);
			// All vertices are converted once and then sliced per ring with the same start
			// indices, because the conversion keeps one coordinate per vertex.
			List<Coordinate> coordinates = csvExportMode == CsvExportMode.LatLon ? GetShapeCoordinatesLatLon(utmZone, Vertices) : GetShapeCoordinates(Vertices);

			List<IFeature> features = new List<IFeature>();

			int pCount = PolygonIndices.Count;
			for (int polygon = 0; polygon < pCount; polygon++)
			{
				int vStart = PolygonIndices[polygon];
				int vEnd = (polygon < pCount - 1) ? PolygonIndices[polygon + 1] - 1 : Vertices.Count - 1;

				List<Coordinate> courdinatesPerPolygon = coordinates.GetRange(vStart, vEnd - vStart + 1);
				// Shapefile polygons repeat their first coordinate as the closing point.
				courdinatesPerPolygon.Add(courdinatesPerPolygon[0]);

				Polygon shape = new Polygon(courdinatesPerPolygon);
				IFeature feature = featureSet.AddFeature(shape);

				feature.DataRow.BeginEdit();
				// The row values follow the column order built above: Layer, then Color.
				feature.DataRow[0] = DisplayName;
				feature.DataRow[1] = FormatColor(LineColor);
				feature.DataRow.EndEdit();

				features.Add(feature);
			}

			// Holds only the features added by this call, not any already in a shared set.
			return features;
		}

		public int ImportShapes(IFeatureSet featureSet)
		{
			int importCount = 0;

			ProjectionInfo pWgs84 = KnownCoordinateSystems.Geographic.World.WGS1984;
			// Reprojected to WGS84 where the set can be reprojected; otherwise the data is
			// accepted only when its extent already fits longitude ±180 and latitude ±90.
			if (featureSet.CanReproject)
				featureSet.Reproject(pWgs84);
            else if ((Math.Abs(featureSet.Extent.MaxX) <= 180 && Math.Abs(featureSet.Extent.MinX) <= 180 &&
                      Math.Abs(featureSet.Extent.MaxY) <= 90 && Math.Abs(featureSet.Extent.MinY) <= 90))
			{
				// Do nothing as it is already projected on lon-lat
			}
            else
                throw new ExceptionTelemetryIgnored("Unknown coordinate system.");

			DataTable dataTable = featureSet.DataTable;

			DataColumn cColor = Import.FindColumn(dataTable.Columns, new string[] { "Color", "Colour" });

			Vertices.Clear();
			PolygonIndices.Clear();

			int currentIndex = 0;
			foreach (ShapeRange shapeRange in featureSet.ShapeIndices)
			{
				// Read limit line properties
				int recNumber = shapeRange.RecordNumber - 1;
				if (recNumber >= 0 && recNumber < dataTable.Rows.Count)
				{
					DataRow dataRow = dataTable.Rows[recNumber];
					// Read per shape, so the color of the last shape that has a row is the one
					// kept.
					LineColor = Import.ReadColor(dataRow, cColor);
				}

				foreach (PartRange partRange in shapeRange.Parts)
				{
					// Each part of a shape becomes its own ring, so a multi-part shape adds
					// several rings and importCount counts parts.
					PolygonIndices.Add(currentIndex);

					int vStart = currentIndex;
					foreach (Vertex vertex in partRange)
					{
						double lat = vertex.Y;
						double lon = vertex.X;

						if (UtmZone < 0)
						{
							UtmZone = CoordsConvert.GetUtmZone(lat, lon);
							UtmNs = CoordsConvert.GetUtmNS(lat, lon);
						}

						Point pUtm = CoordsConvert.ConvertLlToUtm(lat, lon, UtmZone, UtmNs);

						// A point already in the current ring is dropped, which also drops the
						// closing point that shapefile rings repeat.
						if (!containsVertex(pUtm, vStart))
						{
							Vertices.Add(pUtm);
							currentIndex++;
						}
					}

					importCount++;
				}
			}

			return importCount;
		}

		public int ImportShapes(List<Point> points)
		{
			int importCount = 0;

			// Reverses the caller's list itself, so the caller sees the new order.
			if (!PolygonMath.WindingIsClockwise(points))
				points.Reverse();

			Vertices.Clear();
			PolygonIndices.Clear();

			int currentIndex = 0;
			PolygonIndices.Add(currentIndex);

			int vStart = currentIndex;

			foreach (Point point in points)
			{
				if (!containsVertex(point, vStart))
				{
					Vertices.Add(point);
					currentIndex++;
				}
			}

			importCount++;

			return importCount;
		}

		/// <summary>
		/// Reads polygons from a text file of "longitude,latitude" rows, one polygon per run of rows;
		/// a blank line starts the next polygon (as GetCsvString writes them). Rows whose first two
		/// columns are not numbers are skipped, as are runs of fewer than three points.
		/// </summary>
		public int ImportShapes(string filePath)
		{
			string[] lines = null;
			try
			{
				// Read errors are swallowed here and reported below as an empty file.
				lines = File.ReadAllLines(filePath);
			}
			catch { }
			if (lines == null || lines.Length == 0)
			{
				throw new Exception("file is empty");
			}
			Vertices.Clear();
			PolygonIndices.Clear();
			var ring = new List<Point>();
			// The extra empty line flushes the last ring, so a file without a trailing blank line
			// still keeps its final polygon.
			foreach (var line in lines.Append(string.Empty))
			{
				if (string.IsNullOrEmpty(line))
				{
					addRing(ring);
					ring = new List<Point>();
					continue;
				}
				var columns = line.Split(',');
				// double.TryParse without a culture uses the current culture, and the longitude
				// column comes first.
				if (columns.Length >= 2 && double.TryParse(columns[0], out var longitude) && double.TryParse(columns[1], out var latitude))
				{
					if (UtmZone < 0)
					{
						UtmZone = CoordsConvert.GetUtmZone(latitude, longitude);
						UtmNs = CoordsConvert.GetUtmNS(latitude, longitude);
					}
					ring.Add(CoordsConvert.ConvertLlToUtm(latitude, longitude, UtmZone, UtmNs));
				}
			}
			// One change notice after the whole file rather than per point.
			OnPropertyChanged("Geometry");
			return PolygonIndices.Count;
		}

		/// <summary>
		/// One polygon from the points (map coordinates).
		/// </summary>
		public int ImportShapes(List<XYZPoint> pointList)
		{
			return ImportShapes(pointList.Select(p => p.ToPoint()).ToList());
		}

		/// <summary>
		/// One polygon from a PctXyz file, moved into this layer's zone when the file names another.
		/// </summary>
		public int ImportPctxyzShapes(string filePath)
		{
			var list = XYZPointHelpers.LoadPctXyzList(filePath);
			// A layer with no zone adopts the zone stored in the file.
			if (UtmZone < 0)
			{
				UtmZone = list.UtmZone;
				UtmNs = list.UtmNS;
			}
			// Points are converted only when the file names a positive zone different from the
			// layer's; otherwise they are taken as they stand.
			var needToConvert = list.UtmZone > 0 && (list.UtmZone != UtmZone || list.UtmNS != UtmNs);
			var converter = needToConvert ? new CoordsConvert { UTMZone = UtmZone } : null;
			string newZoneNs = null;
			var points = new List<Point>();
			foreach (var pointXYZ in list.XYZPoints)
			{
				double x = pointXYZ.X, y = pointXYZ.Y, lat = 0, lon = 0;
				if (needToConvert)
				{
					// Converts through latitude and longitude: out of the file's zone, then into
					// the layer's zone held by converter.
					CoordsConvert.IUTM2LatLon(y, x, list.UtmZone + list.UtmNS, ref lat, ref lon);
					converter.ILatLon2UTM(lat, lon, ref y, ref x, ref newZoneNs);
				}
				points.Add(new Point(x, y));
			}
			// With fewer than three points the existing geometry is left as it is and 0 is
			// returned.
			return points.Count > 2 ? ImportShapes(points) : 0;
		}

		/// <summary>
		/// Appends a ring of three or more points as a new polygon, clockwise, without repeated
		/// points.
		/// </summary>
		private void addRing(List<Point> ring)
		{
			if (ring.Count < 3)
				return;
			if (!PolygonMath.WindingIsClockwise(ring))
				ring.Reverse();
			// The ring's start is taken before any point is added, so duplicates are checked only
			// against this ring.
			int vStart = Vertices.Count;
			PolygonIndices.Add(vStart);
			foreach (var point in ring)
			{
				if (!containsVertex(point, vStart))
				{
					Vertices.Add(point);
				}
			}
		}

		/// <summary>
		/// Adds a vertex at the end of polygon <paramref name="segment"/> (the last polygon when
		/// out of range).
		/// </summary>
		public bool AddVertex(Point coordinates, int segment)
		{
			// With PolygonIndices [0, 4, 7], segment 1 inserts at index 7 and gives [0, 4, 8];
			// segment 2, the last ring, falls through to the plain append.
			if (segment < 0 || segment >= PolygonIndices.Count - 1)
			{
				AddVertex(coordinates);
				return true;
			}
			Vertices.Insert(PolygonIndices[segment + 1], coordinates);
			for (int i = segment + 1; i < PolygonIndices.Count; i++)
			{
				PolygonIndices[i]++;
			}
			OnPropertyChanged("Geometry");
			return true;
		}

		/// <summary>
		/// Exact Point equality, so points that differ by any amount are all kept.
		/// </summary>
		private bool containsVertex(Point point, int startIndex)
		{
			// A start equal to Vertices.Count means a ring with no points yet, so its first point
			// is always added.
			if (startIndex < 0 || startIndex >= Vertices.Count)
				return false;

			for (int i = startIndex; i < Vertices.Count; i++)
				if (Vertices[i] == point)
					return true;

			return false;
		}

		// Misc
		public List<Point> GetPolygonPoints(int polygon)
		{
			if (polygon < 0 || polygon >= PolygonIndices.Count)
				return null;

			int vStart = PolygonIndices[polygon];
			int vEnd = (polygon < PolygonIndices.Count - 1) ? PolygonIndices[polygon + 1] - 1 : Vertices.Count - 1;

			// GetRange returns a copy; callers add or remove points on it without touching
			// Vertices.
			return Vertices.GetRange(vStart, vEnd - vStart + 1);
		}

		public List<Point> GetPolygonPoints(int polygon, out List<double?> values, bool asLatLon = false)
		{
			values = null;

			// With a single int argument the overload without the optional parameter is chosen;
			// here the flag is passed, so the (int, bool) overload runs.
			List<Point> vertices = GetPolygonPoints(polygon, asLatLon);

			if (vertices != null)
			{
				values = new List<double?>(vertices.Count);

				int vStart = PolygonIndices[polygon];
				int vEnd = (polygon < PolygonIndices.Count - 1) ? PolygonIndices[polygon + 1] - 1 : Vertices.Count - 1;

				// Values is indexed by position in Vertices, and a position past its end gives
				// null, so the list always has one entry per point.
				for (int i = vStart; i <= vEnd; i++)
					values.Add(GetVertexValue(i));
			}

			return vertices;
		}

		public List<Point> GetPolygonPoints(int polygon, bool asLatLon = false)
		{
			if (polygon < 0 || polygon >= PolygonIndices.Count)
				return null;

			int vStart = PolygonIndices[polygon];
			int vEnd = (polygon < PolygonIndices.Count - 1) ? PolygonIndices[polygon + 1] - 1 : Vertices.Count - 1;

			List<Point> points = Vertices.GetRange(vStart, vEnd - vStart + 1);

			if (asLatLon)
			{
				string utmZoneString = string.Format("{0}{1}", UtmZone, UtmNs);
				double lat = 0.0;
				double lon = 0.0;

				for (int i = 0; i < points.Count; i++)
				{
					CoordsConvert.IUTM2LatLon(points[i].Y, points[i].X, utmZoneString, ref lat, ref lon);
					// Points come back as X = longitude and Y = latitude.
					points[i] = new Point(lon, lat);
				}
			}

			return points;
		}

		public double? GetVertexValue(int vertex)
		{
			if (vertex < 0 || vertex >= Values.Count)
				return null;

			return Values[vertex];
		}

		private readonly List<double?> _values = new List<double?>();
		[DataMember]
		public List<double?> Values
		{
			get
			{
				return _values;
			}
			set
			{
				_values.Clear();

				if (value != null)
					_values.AddRange(value);
			}
		}

		public double GetArea(int polygon)
		{
			// A missing ring gives an area of 0.
			List<Point> pArea = GetPolygonPoints(polygon);

			if (pArea == null)
				return 0.0;

			return PolygonMath.PolygonArea(pArea);
		}

		public Point GetCenter(int polygon)
		{
			List<Point> pArea = GetPolygonPoints(polygon);

			if (pArea == null)
				return new Point(0, 0);

			// Plain mean of the ring's points, not an area centroid; a square (0,0), (2,0), (2,2),
			// (0,2) gives (1,1).
			return pArea.Aggregate(new { xSum = 0.0, ySum = 0.0, n = 0 }, (acc, p) => new { xSum = acc.xSum + p.X, ySum = acc.ySum + p.Y, n = acc.n + 1 }, acc => new Point(acc.xSum / acc.n, acc.ySum / acc.n));
		}

		#endregion IExportToShapefile Members

		#region IExportToKml Members

		public int ImportShapes(IEnumerable<Element> elements)
		{
			int currentIndex = 0;

			// Styles are taken from the whole element list, and only the first polygon whose
			// parent placemark yields a style through the base ReadStyle overload sets the line
			// style.
			IEnumerable<Style> eStyles = elements.OfType<Style>();
			IEnumerable<SharpKml.Dom.Polygon> ePolygons = elements.OfType<SharpKml.Dom.Polygon>();

			bool mStyleUsed = false;
			Vertices.Clear();
			PolygonIndices.Clear();

			int importCount = 0;
			int vStart;
			foreach (SharpKml.Dom.Polygon polygon in ePolygons)
			{
				if (polygon.OuterBoundary == null || polygon.OuterBoundary.LinearRing == null)
					continue;

				// Rings whose Coordinates are null or empty are skipped.
				if (polygon.OuterBoundary.LinearRing.Coordinates == null || polygon.OuterBoundary.LinearRing.Coordinates.Count == 0)
					continue;

				if (!mStyleUsed)
				{
					Placemark mPlacemark = polygon.Parent as Placemark;
					if (mPlacemark != null)
					{
						mStyleUsed = ReadStyle(mPlacemark, eStyles);
					}
				}

				PolygonIndices.Add(currentIndex);

				vStart = currentIndex;
				foreach (Vector vector in polygon.OuterBoundary.LinearRing.Coordinates)
				{
					double lat = vector.Latitude;
					double lon = vector.Longitude;

					if (UtmZone < 0)
					{
						UtmZone = CoordsConvert.GetUtmZone(lat, lon);
						UtmNs = CoordsConvert.GetUtmNS(lat, lon);
					}

					Point pUtm = CoordsConvert.ConvertLlToUtm(lat, lon, UtmZone, UtmNs);

					// The coordinate that KML repeats to close the ring is dropped here as a
					// duplicate.
					if (!containsVertex(pUtm, vStart))
					{
						Vertices.Add(pUtm);
						currentIndex++;
					}
				}

				importCount++;

				if (polygon.InnerBoundary != null)
				{
					// Each hole becomes a separate ring in PolygonIndices and is counted in
					// importCount, in the zone chosen by the outer ring.
					foreach (InnerBoundary innerBoundary in polygon.InnerBoundary)
					{
						if (innerBoundary.LinearRing == null)
							continue;

						PolygonIndices.Add(currentIndex);

						vStart = currentIndex;
						foreach (Vector innerVector in innerBoundary.LinearRing.Coordinates)
						{
							double lat = innerVector.Latitude;
							double lon = innerVector.Longitude;

							Point pUtm = CoordsConvert.ConvertLlToUtm(lat, lon, UtmZone, UtmNs);
							if (!containsVertex(pUtm, vStart))
							{
								Vertices.Add(pUtm);
								currentIndex++;
							}
						}

						importCount++;
					}
				}
			}

			return importCount;
		}

		public override bool ReadStyle(Style style)
		{
			if (style != null && style.Line != null)
			{
				if (style.Line.Width.HasValue)
				{
					// The width is kept inside 0 to OverlayEditor.MaxLineThicknesses.
					LineThickness = (double)style.Line.Width;
					//if we want to clip at this point
					if (LineThickness < 0)
						LineThickness = 0;
					else if (LineThickness > OverlayEditor.MaxLineThicknesses)
						LineThickness = OverlayEditor.MaxLineThicknesses;
				}

				if (style.Line.Color.HasValue)
				{
					Color32 color = (Color32)style.Line.Color;
					// Only red, green and blue are read, so the line color is always opaque.
					LineColor = Color.FromRgb(color.Red, color.Green, color.Blue);
					// True only when a color was read; a width alone returns false, so KML import
					// keeps looking at later placemarks.
					return true;
				}
			}

			return false;
		}

		#endregion IExportToKml Members

		#region IExportToCsv Members

		public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true,
			bool useCultureInvariantNumbers = false)
		{
			//delimiter needs to be a new line to differentiate between polygons than just > 2 points
			string utmZoneString = string.Format("{0}{1}", UtmZone, UtmNs);

			// Rings are written as lines of X and Y separated by the delimiter, with a blank line
			// before each ring, the layout the text-file import reads back.
			CoordsConvert cConvert = new CoordsConvert();

			double lat = 0.0;
			double lon = 0.0;

			int pCount = PolygonIndices.Count;
			for (int polygon = 0; polygon < pCount; polygon++)
			{
				yield return string.Empty;

				int vStart = PolygonIndices[polygon];
				int vEnd = (polygon < PolygonIndices.Count - 1) ? PolygonIndices[polygon + 1] - 1 : Vertices.Count - 1;

				for (int i = vStart; i <= vEnd; i++)
				{
					Point point = Vertices[i];
					// Point is a struct, so setting X and Y changes this local copy only, not
					// Vertices.
					if (csvExportMode == CsvExportMode.LatLon)
					{
						CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZoneString, ref lat, ref lon);
						point.X = lon;
						point.Y = lat;
					}
					else if (csvExportMode != CsvExportMode.Utm)  // Any additional export coordinate system needs to be added to this
						throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());

					// Invariant numbers always use '.', which keeps the decimal point apart from a
					// ',' delimiter whatever the system culture.
					yield return string.Concat(point.X.ToString(useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture), delimiter.ToString(),
						point.Y.ToString(useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture));
				}
			}
		}

		#endregion IExportToCsv Members

		public Drawing GetDrawing()
		{
			int polyCount = PolygonIndices.Count;

			StreamGeometry sGeometry = new StreamGeometry();
			using (StreamGeometryContext context = sGeometry.Open())
			{
				for (int polygon = 0; polygon < polyCount; polygon++)
				{
					var points = GetPolygonPoints(polygon);
					if (points != null)
					{
						// Each ring is an unfilled figure closed back to its first point; the copy
						// from GetPolygonPoints lets the first point be removed before the
						// remaining points are added as line segments.
						context.BeginFigure(points[0], isFilled: false, isClosed: true);
						points.RemoveAt(0);
						context.PolyLineTo(points, isStroked: true, isSmoothJoin: false);
					}
				}
			}

			// Frozen geometry and drawings cannot change afterwards, and WPF lets frozen objects
			// be used from other threads.
			sGeometry.Freeze();

			GeometryDrawing gDrawing = new GeometryDrawing()
			{
				Geometry = sGeometry
			};

			double mWidth = LineThickness;
			OverlayEditor editor = this.Editor as OverlayEditor;
			// Without an editor, LineThickness is used as the pen width with no scaling.
			if (editor != null)
				mWidth *= editor.GetPixelWidth();

			gDrawing.Pen = new Pen(LineBrush, mWidth);
			gDrawing.Freeze();

			return gDrawing;
		}

		#region LayerVariables Members

		[XmlIgnore]
		public override string TypeAndName
		{
			get
			{
				// A DisplayName of Lake gives: Polygon "Lake".
				if (!string.IsNullOrEmpty(DisplayName))
					return string.Format("Polygon \"{0}\"", DisplayName);

				return "Polygon";
			}
		}

		#endregion LayerVariables Members

		#endregion IPolygonOverlay Members

		#region Implementation

		/// <summary>
		/// Builds a 10 by 10 tile holding two crossing diagonals drawn over the background;
		/// Viewport and Viewbox in absolute units repeat it every 10 units whatever the size of the
		/// shape.
		/// </summary>
		private VisualBrush getHatchBrush(Color foreground, Color background, double hatchLineWidth)
		{
			Canvas uiContainer = new Canvas();

			Rectangle back = new Rectangle()
			{
				Fill = new SolidColorBrush(background),
				Width = 10,
				Height = 10,
			};

			StreamGeometry hatchGeometry = new StreamGeometry();
			using (StreamGeometryContext geometryContext = hatchGeometry.Open())
			{
				geometryContext.BeginFigure(new Point(0, 0), false, false);
				geometryContext.LineTo(new Point(10, 10), true, true);
			}

			Path path = new Path()
			{
				Data = hatchGeometry,
				Stroke = new SolidColorBrush(foreground),
				StrokeThickness = hatchLineWidth
			};

			StreamGeometry hatchGeometry2 = new StreamGeometry();
			using (StreamGeometryContext geometryContext = hatchGeometry2.Open())
			{
				geometryContext.BeginFigure(new Point(0, 10), false, false);
				geometryContext.LineTo(new Point(10, 0), true, true);
			}

			Path path2 = new Path()
			{
				Data = hatchGeometry2,
				Stroke = new SolidColorBrush(foreground),
				StrokeThickness = hatchLineWidth
			};

			uiContainer.Children.Add(back);
			uiContainer.Children.Add(path);
			uiContainer.Children.Add(path2);

			VisualBrush result = new VisualBrush(uiContainer)
			{
				TileMode = TileMode.Tile,
				Viewport = new Rect(0, 0, 10.0, 10.0),
				ViewportUnits = BrushMappingMode.Absolute,
				Viewbox = new Rect(0, 0, 10.0, 10.0),
				ViewboxUnits = BrushMappingMode.Absolute,
			};
			return result;
		}

		/// <summary>
		/// Builds a 10 by 10 tile with one short diagonal stroked 2 units wide as a dot; the loop
		/// runs once, so every tile of one brush shows the same dot, and only a new brush gets a
		/// new position.
		/// </summary>
		private VisualBrush getRandomDotBrush(Color foreground, Color background)
		{
			int dotSize = 2;
			Canvas uiContainer = new Canvas();

			Rectangle back = new Rectangle()
			{
				Fill = new SolidColorBrush(background),
				Width = 10,
				Height = 10,
			};

			StreamGeometry hatchGeometry = new StreamGeometry();
			using (StreamGeometryContext geometryContext = hatchGeometry.Open())
			{
				for (int i = 0; i < 1; i++)
				{
					// Next(8) gives 0 to 7, so the dot starts between 1 and 8 and its end at most
					// reaches 10, the tile's edge.
					int ranX = 1 + _rand.Next(8);
					int ranY = 1 + _rand.Next(8);
					geometryContext.BeginFigure(new Point(ranX, ranY), false, false);
					geometryContext.LineTo(new Point(ranX + 2, ranY + 2), true, true);
				}
			}

			Path path = new Path()
			{
				Data = hatchGeometry,
				Stroke = new SolidColorBrush(foreground),
				StrokeThickness = dotSize
			};

			uiContainer.Children.Add(back);
			uiContainer.Children.Add(path);

			VisualBrush result = new VisualBrush(uiContainer)
			{
				TileMode = TileMode.Tile,
				Viewport = new Rect(0, 0, 10.0, 10.0),
				ViewportUnits = BrushMappingMode.Absolute,
				Viewbox = new Rect(0, 0, 10.0, 10.0),
				ViewboxUnits = BrushMappingMode.Absolute,
			};
			return result;
		}

		#endregion Implementation
	}
}
