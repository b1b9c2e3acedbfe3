/*
 * Wraps one elevation grid as a map layer and holds the raster work done on such grids: point
 * lookup, rendering, merging, clipping, differencing, combining, cut/fill and slope reports,
 * in-place edits, a Base64 grid encoding, and CSV, KML and lat/lon image export. The shared state
 * is the SerializableGridLayer behind GridLayer. Its setter drops the cached bitmap, hull and
 * thumbviews, so new grids for an existing layer go through it, while in-place edits reassign
 * GridLayer.Grid. Rendering flows from CreateThumbview or the ElevationBitmap setter into
 * createAndSetElevationBitmap, which picks colors by SurfaceType. Layer lists are in priority
 * order: static GetElevation returns the first layer with data at a point.
 */
using System;
using DotSpatialHelpers;
using DotSpatial.Projections;
using MapLib;
using CommonLib.HelperCode;
using TopoLib;
using NGettext.Wpf;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;

namespace ControlLayerManagement.Models
{
  /// <summary>
  /// The data contract name ElevationLayers replaces the class name in serialized output.
  /// GridLayer, SurfaceType and DataUnits are the three members marked DataMember.
  /// </summary>
  [Serializable]
  [DataContract(Name = "ElevationLayers")]
  public class ElevationLayerVariables : LayerVariables, IExportToCsv, IDisposable
  {
    /// <summary>
    /// Prefix for the default MapperId, which is this prefix followed by Id, e.g. elevation7 for Id
    /// 7.
    /// </summary>
    public const string MAPPER_ID_PREFIX = "elevation";
    /// <summary>
    /// Exact international foot in meters; ConvertToMeters multiplies FEET grids by it, so 10 ft
    /// becomes 3.048 m.
    /// </summary>
    public const double FEET_TO_METERS = 0.3048;

    /// <summary>
    /// What a design layer does to its target layer: replace the target grid (Add) or merge into
    /// it (Update).
    /// </summary>
    public enum ElevationOperations { Add, Update }

    /// <summary>
    /// Leaves the layer with no grid and no data units, and with SurfaceType OriginalSurface from
    /// the field initializer. Clone starts from this and then sets members through their setters.
    /// </summary>
    public ElevationLayerVariables()
    {
    }

    /// <summary>
    /// Stores the grid directly in the field, bypassing the GridLayer setter, so no change
    /// notification fires and no caches are cleared. The grid is switched to the Compact string
    /// format because SourceColorIsARGBByte is still false at this point.
    /// </summary>
    public ElevationLayerVariables(bool isSelected, double opacity, SerializableGridLayer gridLayer)
      : base(isSelected, opacity)
    {
      _gridLayer = gridLayer;
      if (_gridLayer != null)
        _gridLayer.GridStringFormat = SerializableGridLayer.GridStringFormats.Compact;
    }

    /// <summary>
    /// Copies the color tables and data units from a RasterStore and converts its grid.
    /// SourceColorIsARGBByte is set before _gridLayer, so its setter finds no grid yet, and the
    /// string format is decided right after the grid is stored: Compact for ordinary grids,
    /// unchanged for ARGB data.
    /// </summary>
    public ElevationLayerVariables(RasterStore rasterStore)
    {
      SourceColorTableList = rasterStore.ColorTableList;
      SourceContinuousColorTable = rasterStore.ContinuousColorTable;
      SourceColorIsARGBByte = rasterStore.RasterDataType == RasterDataTypes.ARGBByte;
      _gridLayer = rasterStore.ToSerializableGridLayer();
      // only compress when not using an ARGB data source where the surface is actually color bitmap data encoded as a grid layer
      if (_gridLayer != null && !SourceColorIsARGBByte)
        _gridLayer.GridStringFormat = SerializableGridLayer.GridStringFormats.Compact;
      _dataUnits = rasterStore.DataUnits;
    }

    /// <summary>
    /// Builds a RasterStoreFast from the current grid, named after DisplayName; GridLayer must be
    /// non-null.
    /// </summary>
    public RasterStoreFast ToRasterStore()
    {
      return GridLayer.ToRasterStore(DisplayName);
    }

    /// <summary>
    /// Together with BitmapAltitudeRangeMax, this is the elevation span mapped onto the color table
    /// for ordinary surfaces. MaxValue here, or MinValue in the maximum, means not set yet;
    /// createAndSetElevationBitmap then fills both from grid statistics, and ScaleElevations resets
    /// both to these sentinels.
    /// </summary>
    [XmlIgnore]
    public double BitmapAltitudeRangeMin { get; private set; } = double.MaxValue;

    [XmlIgnore]
    public double BitmapAltitudeRangeMax { get; private set; } = double.MinValue;

    /// <summary>
    /// Every assignment, including of the same instance, drops the cached full bitmap and convex
    /// hull and empties the thumbview cache. Callers that rebuild or merge grids therefore assign
    /// here to get a fresh render.
    /// </summary>
    [DataMember]
    public SerializableGridLayer GridLayer
    {
      get { return _gridLayer; }
      // The selection is indexed row * columns + column, so bits carried over to a grid with a
      // different cell count or envelope would land on other cells. In that case the selection is
      // dropped; for example, a 10x10 grid replaced by a 12x10 grid loses it.
      set
      {
        // selection may not transfer if the GridLayer is changed and does not retain its extent and size
        if (_gridLayer != null && value != null && (_gridLayer.Envelope != value.Envelope || _gridLayer.Grid.Length != value.Grid.Length))
          Selection = null;
        _gridLayer = value;
        _elevationBitmap = null;
        _gridNonNullConvexHull = null;
        // always compress except when grid is actually bitmap represented as ARGB bytes
        if (_gridLayer != null && !SourceColorIsARGBByte)
          _gridLayer.GridStringFormat = SerializableGridLayer.GridStringFormats.Compact;
        ClearThumbviewCache();
        OnPropertyChanged(nameof(GridLayer));
      }
    }

    /// <summary>
    /// Computed from the non-null cells on first read and kept until a new GridLayer is assigned;
    /// it requires a grid.
    /// </summary>
    [XmlIgnore]
    public List<Point> GridNonNullConvexHull => _gridNonNullConvexHull ??= GridLayer.Grid.GetGridNonNullConvexHull(GridLayer.Envelope, GridLayer.NullValue);

    /// <summary>
    /// A change also raises notifications for IsDesignSurface, SurfaceTypeLetter and
    /// SurfaceTypeToolTip, which are derived from it. The cached bitmap, whose colors depend on the
    /// type, is kept here; a new render follows the next GridLayer or ElevationBitmap assignment or
    /// a ScaleElevations call.
    /// </summary>
    [DataMember]
    public SurfaceType SurfaceType
    {
      get { return _surfaceType; }
      set
      {
        if (_surfaceType != value)
        {
          _surfaceType = value;
          OnPropertyChanged(nameof(SurfaceType));
          OnPropertyChanged(nameof(IsDesignSurface));
          OnPropertyChanged(nameof(SurfaceTypeLetter));
          OnPropertyChanged(nameof(SurfaceTypeToolTip));
        }
      }
    }

    /// <summary>
    /// Projects each layer to its SurfaceType and folds the types with the rules below; a null list
    /// gives Unknown.
    /// </summary>
    public static SurfaceType CombineSurfaceTypes(IEnumerable<ElevationLayerVariables> layers) => CombineSurfaceTypes(layers?.Select(L => L.SurfaceType));

    /// <summary>
    /// Null or empty gives Unknown, a single type is returned as is, and longer sequences fold left
    /// to right through the pairwise overload. For example, [Original, Difference, Slope] gives
    /// Design and then Overlay.
    /// </summary>
    public static SurfaceType CombineSurfaceTypes(IEnumerable<SurfaceType> types)
    {
      if (types == null || !types.Any())
        return SurfaceType.Unknown;
      if (types.CountIs(1))
        return types.First();

      return types.Aggregate(CombineSurfaceTypes);
    }

    /// <summary>
    /// Among Original, Design and Difference, the swap makes the order of A and B irrelevant. Equal
    /// types stay as they are, Design with Original stays Design, and Original or Design with
    /// Difference becomes Design, matching CombineToRaster, which adds differences onto a base. Any
    /// other pairing becomes Overlay. Difference with Original swaps to Original with Difference
    /// and gives Design; Original with Slope swaps to Slope with Original and gives Overlay. Each
    /// pair of the three kinds ends after at most one swap.
    /// </summary>
    public static SurfaceType CombineSurfaceTypes(SurfaceType A, SurfaceType B)
    {
      if (A == B || (A == SurfaceType.DesignSurface && B == SurfaceType.OriginalSurface))
        return A;
      if ((A == SurfaceType.OriginalSurface || A == SurfaceType.DesignSurface) &&
          (B == SurfaceType.DifferenceSurface))  // normal design surface
        return SurfaceType.DesignSurface;

      if (A == SurfaceType.OriginalSurface || A == SurfaceType.DesignSurface || A == SurfaceType.DifferenceSurface)
        return CombineSurfaceTypes(B, A);

      return SurfaceType.OverlaySurface;
    }

    /// <summary>
    /// Null means there is no render yet; CreateThumbview rebuilds it on demand through
    /// createAndSetElevationBitmap.
    /// </summary>
    private WriteableBitmap _elevationBitmap { get; set; }  // full size bitmap used to create images for the mapper and thumbview caching

    /// <summary>
    /// Reading returns the cached render, which may be null, and never builds it. Setting empties
    /// the thumbview cache and, when ThumbviewDimensions has a positive size, renders a new
    /// thumbview at once. Setting null in that case makes CreateThumbview rebuild the full bitmap
    /// from the grid.
    /// </summary>
    [XmlIgnore]
    public WriteableBitmap ElevationBitmap
    {
      get
      {
        return _elevationBitmap;
      }
      set
      {
        if (_elevationBitmap != value)
        {
          _elevationBitmap = value;
        }

        ClearThumbviewCache();

        // might be used for the Editor
        if (ThumbviewDimensions.Width > 0 && ThumbviewDimensions.Height > 0)
        {
          Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
        }

        OnPropertyChanged(nameof(ElevationBitmap));
      }
    }

    /// <summary>
    /// Defaults lazily to MAPPER_ID_PREFIX plus Id, e.g. elevation12, and assigning null restores
    /// that default on the next read. The value is fixed at the first read, so a later change of Id
    /// does not alter it.
    /// </summary>
    [XmlIgnore]
    public override string MapperId
    {
      get
      {
        if (_mapperId == null)
          _mapperId = MAPPER_ID_PREFIX + Id.ToString();
        return _mapperId;
      }
      set { _mapperId = value; }
    }

    [XmlIgnore]
    public override bool IsDesignSurface => SurfaceType == SurfaceType.DesignSurface;

    /// <summary>
    /// D marks designs, H marks haul maps, and O marks the derived and overlay kinds listed.
    /// OriginalSurface and any other type get null, meaning no letter.
    /// </summary>
    [XmlIgnore]
    public override string SurfaceTypeLetter
    {
      get
      {
        switch (SurfaceType)
        {
          case SurfaceType.DesignSurface:
            return "D";
          case SurfaceType.DifferenceSurface:
          case SurfaceType.DepressionSurface:
          case SurfaceType.WettingFrontSurface:
          case SurfaceType.OverlaySurface:
          case SurfaceType.WatershedSurface:
          case SurfaceType.WetnessIndexSurface:
          case SurfaceType.AspectSurface:
          case SurfaceType.SlopeSurface:
            return "O";
          case SurfaceType.HaulMap:
            return "H";
          default:
            return null;
        }
      }
    }

    /// <summary>
    /// Only design surfaces and layers whose IsOverlay is true get text, and the design check wins.
    /// All others return null.
    /// </summary>
    [XmlIgnore]
    public override string SurfaceTypeToolTip
    {
      get
      {
        if (SurfaceType == SurfaceType.DesignSurface)
          return Translation._("This is a design surface that has been created. If you want to use it as a base for further designs you must first change it to an original elevation layer using the Layer menu.");
        if (IsOverlay)
          return Translation._("This is an overlay layer. It cannot participate directly in the process of making designs. However, it can be used to aid your design process by adding relevant context.");
        return null;
      }
    }

    /// <summary>
    /// Free text naming the unit of the grid values. Layers built here from differences,
    /// combinations and clips store METERS, and ConvertToMeters matches FEET without regard to
    /// case.
    /// </summary>
    [DataMember]
    public string DataUnits
    {
      get { return _dataUnits; }
      set
      {
        if (_dataUnits != value)
        {
          _dataUnits = value;
          OnPropertyChanged(nameof(DataUnits));
        }
      }
    }

    /// <summary>
    /// Marks a grid whose cells hold packed ARGB colors instead of elevations. Turning it on
    /// switches any current grid to the Expanded string format and makes
    /// createAndSetElevationBitmap draw the cells as colors. Turning it off leaves the format as it
    /// is until the next GridLayer assignment compacts it.
    /// </summary>
    public bool SourceColorIsARGBByte
    {
      get { return _sourceColorIsARGBByte; }
      set
      {
        if (value && _gridLayer != null)
          _gridLayer.GridStringFormat = SerializableGridLayer.GridStringFormats.Expanded;
        this.setValue(ref _sourceColorIsARGBByte, value, nameof(SourceColorIsARGBByte));
      }
    }

    /// <summary>
    /// Discrete color table taken from the source raster. DepressionSurface rendering uses it when
    /// ColorTablesLib.DiscreteColorTablesAreValid accepts it.
    /// </summary>
    public List<DiscreteColorTableEntry> SourceColorTableList { get; set; }

    /// <summary>
    /// Continuous table taken from the source raster. DepressionSurface rendering falls back to it,
    /// and HaulMap rendering uses it directly.
    /// </summary>
    public ContinuousColorTables SourceContinuousColorTable { get; set; }

    /// <summary>
    /// Original surfaces read as base and design surfaces as design; every other type, difference
    /// included, reads as overlay. The quoted name is left out when DisplayName is empty, so the
    /// text is Surface (base) rather than Surface (base) 'Site A'.
    /// </summary>
    public override string TypeAndName
    {
      get
      {
        string typeText = SurfaceType == SurfaceType.OriginalSurface ? Translation._("base")
          : SurfaceType == SurfaceType.DesignSurface ? Translation._("design")
          : Translation._("overlay");
        if (!string.IsNullOrEmpty(DisplayName))
          return Translation._("Surface ({0}) '{1}'", typeText, DisplayName);
        return Translation._("Surface ({0})", typeText);
      }
    }

    /// <summary>
    /// Builds the full bitmap first when none is cached, then scales it into the requested box.
    /// </summary>
    protected override BitmapSource CreateThumbview(int width, int height)
    {
      if (_elevationBitmap == null)
        createAndSetElevationBitmap();
      return createThumbview(_elevationBitmap, width, height);
    }

    /// <summary>
    /// Looks in the thumbview cache first, so a cached entry is returned even for a zero size.
    /// Otherwise the bitmap is letterboxed: scaled to fill one side of the box at its own aspect
    /// ratio and centered along the other. A 300x200 bitmap in a 100x100 box has aspect 1.5 against
    /// 1, so it is drawn 100 wide and (int)(100 / 1.5) = 66 high, at top (100 - 66) / 2 = 17. A
    /// null source returns null and caches nothing.
    /// </summary>
    private BitmapSource createThumbview(BitmapSource fullElevationBitmap, int width, int height)
    {
      BitmapSource ret = GetCachedThumbview(width, height);
      if (ret != null)
        return ret;
      if (width == 0 || height == 0)
        return null;

      if (fullElevationBitmap != null)
      {
        // note: not currently supporting bitmaps with rotation
        double bitmapAspect = fullElevationBitmap.Width / fullElevationBitmap.Height;
        double boxAspect = ((double)width) / height;
        double insetWidth;
        double insetHeight;
        if (bitmapAspect >= boxAspect)
        {
          insetWidth = width;
          insetHeight = (int)(width / bitmapAspect);
        }
        else
        {
          insetWidth = (int)(height * bitmapAspect);
          insetHeight = height;
        }
        double insetLeft = (width - insetWidth) / 2;
        double insetTop = (height - insetHeight) / 2;
        // The drawing context must be closed before the visual is rendered into the target bitmap;
        // otherwise the drawing is not committed.
        DrawingVisual drawingVisual = new DrawingVisual();
        DrawingContext drawingContext = drawingVisual.RenderOpen();
        Rect rect = new Rect(insetLeft, insetTop, insetWidth, insetHeight);
        drawingContext.DrawImage(fullElevationBitmap, rect);
        drawingContext.Close();
        RenderTargetBitmap tmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        tmp.Render(drawingVisual);
        ret = tmp;
      }
      if (ret != null)
        SetCacheThumbview(ret);
      return ret;
    }

    /// <summary>
    /// Chooses a color scheme by data kind, stores the result in _elevationBitmap and also returns
    /// it. ARGB source data takes precedence over any SurfaceType. The derived kinds each use their
    /// own scheme, and every remaining type, Original, Design and Overlay among them, maps the
    /// range from BitmapAltitudeRangeMin to BitmapAltitudeRangeMax onto the selected continuous
    /// table. A null GridLayer returns null and leaves the cache untouched.
    /// </summary>
    private WriteableBitmap createAndSetElevationBitmap()
    {
      if (GridLayer == null)
        return null;
      if (SourceColorIsARGBByte)
        _elevationBitmap = BitmapHelpers.CreateBitmapFromARGBByteValues(GridLayer.Grid, GridLayer.NullValue);
      else if (SurfaceType == SurfaceType.DifferenceSurface)
        _elevationBitmap = CreateDifferenceBitmap(this);
      else if (SurfaceType == SurfaceType.DepressionSurface)
      {
        // Discrete tables take precedence. If neither table is usable, no assignment runs and
        // _elevationBitmap keeps whatever it held.
        if (ColorTablesLib.DiscreteColorTablesAreValid(SourceColorTableList))
          _elevationBitmap = BitmapHelpers.CreateBitmapUsingThematicColors(GridLayer.Grid, GridLayer.NullValue, SourceColorTableList);
        else if (SourceContinuousColorTable != null)
          _elevationBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(GridLayer.Grid, GridLayer.NullValue, GridLayer.Stats, SourceContinuousColorTable, RasterDataTypes.Double);
      }
      else if (SurfaceType == SurfaceType.WettingFrontSurface)
        _elevationBitmap = CreateGrayscaleBitmap(this);
      else if (SurfaceType == SurfaceType.WatershedSurface)
        _elevationBitmap = CreateContinuousColorBitmap(this);
      else if (SurfaceType == SurfaceType.WetnessIndexSurface)
        _elevationBitmap = CreateGrayscaleBitmap(this);
      else if (SurfaceType == SurfaceType.AspectSurface)
        _elevationBitmap = CreateAspectBitmap(this);
      else if (SurfaceType == SurfaceType.SlopeSurface)
        _elevationBitmap = CreateContinuousColorBitmap(this);
      else if (SurfaceType == SurfaceType.HaulMap)
        _elevationBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(GridLayer.Grid, GridLayer.NullValue, GridLayer.Stats, SourceContinuousColorTable, RasterDataTypes.Double);
      else
      {
        // If either sentinel is still in place, no range has been given through
        // CreateElevationBitmap since the last reset. Both ends are then taken from the grid's own
        // statistics, so cells from 212.4 to 238.9 span the whole color table.
        if (BitmapAltitudeRangeMin == double.MaxValue || BitmapAltitudeRangeMax == double.MinValue)
        {
          var stats = new DataStatistics(GridLayer.Grid, GridLayer.NullValue);
          BitmapAltitudeRangeMin = stats.Minimum;
          BitmapAltitudeRangeMax = stats.Maximum;
        }

        // create the bitmap
        _elevationBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(GridLayer.Grid, GridLayer.NullValue,
            new DataStatistics() { Minimum = BitmapAltitudeRangeMin, Maximum = BitmapAltitudeRangeMax },
            ColorTablesLib.SelectedContinuousColorTable(), RasterDataTypes.Double);
      }

      return _elevationBitmap;
    }

    /// <summary>
    /// Colors cut and fill with the CutFillColorScheme from ColorSchemeSettings, passing
    /// ZeroCutFillRange with it, and renders the raster through Raster2Bitmap. A null layer throws
    /// ArgumentNullException, and the layer's GridLayer must be set.
    /// </summary>
    public static WriteableBitmap CreateDifferenceBitmap(ElevationLayerVariables layer)
    {
      if (layer == null)
        throw new ArgumentNullException(nameof(layer));

      // implement the new color scheme
      RasterStore rs = layer.GridLayer.ToRasterStore("Serialized Grid");
      Math.Max(Math.Abs(rs.ZStatistics.Maximum), Math.Abs(rs.ZStatistics.Minimum));
      rs.SetContinuousColorTable(ColorSchemeSettings.Instance.CutFillColorScheme, ColorSchemeSettings.Instance.ZeroCutFillRange);
      WriteableBitmap ret = BitmapHelpers.Raster2Bitmap(rs, 0.0);

      return ret;
    }

    /// <summary>
    /// Renders with the continuous color table currently selected in ColorTablesLib;
    /// createAndSetElevationBitmap uses it for watershed and slope surfaces.
    /// </summary>
    public static WriteableBitmap CreateContinuousColorBitmap(ElevationLayerVariables layer)
    {
      RasterStore rs = layer.GridLayer.ToRasterStore("Serialized Grid");
      rs.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
      WriteableBitmap ret = BitmapHelpers.CreateBitmapUsingContinuousColors(rs);

      return ret;
    }

    /// <summary>
    /// Clears any discrete table on the converted raster and sets the default grey-scale continuous
    /// table; used for wetting front and wetness index surfaces.
    /// </summary>
    public static WriteableBitmap CreateGrayscaleBitmap(ElevationLayerVariables layer)
    {
      RasterStore rs = layer.GridLayer.ToRasterStore("Serialized Grid");
      rs.ColorTableList = null;
      rs.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();
      WriteableBitmap ret = BitmapHelpers.CreateBitmapUsingContinuousColors(rs);

      return ret;
    }

    /// <summary>
    /// Picks the northern or southern hemisphere grey-scale aspect table from the raster's UTMNS;
    /// any value other than N gets the southern table.
    /// </summary>
    public static WriteableBitmap CreateAspectBitmap(ElevationLayerVariables layer)
    {
      RasterStore rs = layer.GridLayer.ToRasterStore("Serialized Grid");
      rs.ColorTableList = null;
      rs.ContinuousColorTable = rs.UTMNS == "N" ? ColorTablesLib.GreyScaleAspectContinuousColorTableNorthernHemisphere() : ColorTablesLib.GreyScaleAspectContinuousColorTableSouthernHemisphere();
      WriteableBitmap ret = BitmapHelpers.CreateBitmapUsingContinuousColors(rs);

      return ret;
    }

    /// <summary>
    /// Fixes the color range before rendering, so a caller can give several layers one shared
    /// range, e.g. 0 to 50, and the same elevation gets the same color in each. The range stays in
    /// force for later renders until ScaleElevations resets it.
    /// </summary>
    public WriteableBitmap CreateElevationBitmap(double altMin, double altMax)
    {
      BitmapAltitudeRangeMin = altMin;
      BitmapAltitudeRangeMax = altMax;
      return createAndSetElevationBitmap();
    }

    /// <summary>
    /// Maps a UTM point to a cell by its fraction across the envelope, with row 0 at the top. For
    /// an envelope starting at X 100 and Y 200, 10 by 10, on a 10x10 grid, the point (105.3, 207)
    /// gives column floor(0.53 * 10) = 5 and row floor((1 - 0.7) * 10) = 3. Points outside the
    /// envelope, or on its right or bottom edge (which map to index 10), give null. A non-null cell
    /// returns RasterMorphs.GetRasterValueClosestTriangle at the exact point rather than the raw
    /// cell value.
    /// </summary>
    public double? GetElevation(Point utmLocation, bool ignoreSelection = true)
    {
      if (_gridLayer == null)
        return null;
      // Get the envelope
      var extent = _gridLayer.Envelope;
      var left = extent.X;
      var right = left + extent.Width;
      var bottom = extent.Y;
      var top = bottom + extent.Height;
      // calculate the grid coordinate
      var x = utmLocation.X;
      var y = utmLocation.Y;
      if (x < left || x > right || y < bottom || y > top)
        return null;

      // Calc the normalized raster coordinates
      int cols = _gridLayer.Grid.GetUpperBound(0) + 1;
      int rows = _gridLayer.Grid.GetUpperBound(1) + 1;
      int rasterCol = (int)Math.Floor(((x - left) / (right - left)) * cols);
      int rasterRow = (int)Math.Floor((1.0 - (y - bottom) / (top - bottom)) * rows);
      if (rasterCol >= cols || rasterRow >= rows)
        return null;
      if (!ignoreSelection)
      {
        BitArray selection = Selection;
        if (selection != null)
        {
          // Selection bits are row-major: row 3, column 5 of a 10-column grid is bit 35. When the
          // bit array is shorter than the grid, cells past its end are treated as selected here.
          var index = rasterRow * cols + rasterCol;
          if (index < selection.Length)
          {
            if (!selection.Get(index))
              return null;
          }
        }
      }
      if (_gridLayer.Grid[rasterCol, rasterRow] != _gridLayer.NullValue)
        return RasterMorphs.GetRasterValueClosestTriangle(_gridLayer.Grid, extent, _gridLayer.PixelSize, _gridLayer.NullValue, x, y, null);
      return null;
    }

    /// <summary>
    /// Uses the same cell mapping as GetElevation. With no selection stored, everything counts as
    /// selected and the result is true, even for points outside the grid. With a selection, points
    /// outside the envelope or past the end of the bit array return false.
    /// </summary>
    public bool IsPointSelected(Point location)
    {
      if (_gridLayer == null)
        return false;
      BitArray selection = Selection;

      if (selection == null)
        return true;

      // Get the envelope
      var extent = _gridLayer.Envelope;
      var left = extent.X;
      var right = left + extent.Width;
      var bottom = extent.Y;
      var top = bottom + extent.Height;
      // calculate the grid coordinate
      var x = location.X;
      var y = location.Y;
      if (x < left || x > right || y < bottom || y > top)
        return false;
      // Calc the normalized raster coordinates
      int cols = _gridLayer.Grid.GetUpperBound(0) + 1;
      int rows = _gridLayer.Grid.GetUpperBound(1) + 1;
      int rasterCol = (int)Math.Floor(((x - left) / (right - left)) * cols);
      int rasterRow = (int)Math.Floor((1.0 - (y - bottom) / (top - bottom)) * rows);
      if (rasterCol >= cols || rasterRow >= rows)
        return false;
      if (selection != null)
      {
        var index = rasterRow * cols + rasterCol;
        if (index < selection.Length)
          return selection.Get(index);
      }
      return false;
    }

    /// <summary>
    /// Column and row variant used by the in-place editing loops. The same rules apply, and indexes
    /// outside the grid return false when a selection exists.
    /// </summary>
    public bool IsPointSelected(int col, int row)
    {
      if (_gridLayer == null)
        return false;
      BitArray selection = Selection;

      if (selection == null)
        return true;

      // Get the grid size
      int cols = _gridLayer.Grid.GetUpperBound(0) + 1;
      int rows = _gridLayer.Grid.GetUpperBound(1) + 1;
      if (col < 0 || col >= cols || row < 0 || row >= rows)
        return false;

      if (selection != null)
      {
        var index = row * cols + col;
        if (index < selection.Length)
          return selection.Get(index);
      }
      return false;
    }

    /// <summary>
    /// Uses the same cell mapping as the instance method but returns the raw cell value with no
    /// interpolation and no selection check. Outside points and null cells give null.
    /// </summary>
    public static double? GetElevation(SerializableGridLayer layer, Point location)
    {
      // Get the envelope
      var extent = layer.Envelope;
      var left = extent.X;
      var right = left + extent.Width;
      var bottom = extent.Y;
      var top = bottom + extent.Height;
      // calculate the grid coordinate
      var x = location.X;
      var y = location.Y;
      if (x < left || x > right || y < bottom || y > top)
        return null;

      // Calc the normalized raster coordinates
      int columns = layer.Grid.GetUpperBound(0) + 1;
      int rows = layer.Grid.GetUpperBound(1) + 1;
      int rasterCol = (int)Math.Floor(((x - left) / (right - left)) * columns);
      int rasterRow = (int)Math.Floor((1.0 - (y - bottom) / (top - bottom)) * rows);
      if (rasterCol >= columns || rasterRow >= rows)
        return null;
      var val = layer.Grid[rasterCol, rasterRow];
      if (val != layer.NullValue)
        return val;
      return null;
    }

    /// <summary>
    /// Lives in the base class's Attachments under SELECTION_ATTACHMENT_KEY. Reading returns the
    /// stored array itself. Assigning null removes it, and every method here treats a missing
    /// selection as all cells selected.
    /// </summary>
    [XmlIgnore]
    public BitArray Selection
    {
      get
      {
        Attachments.TryGetValue(SELECTION_ATTACHMENT_KEY, out var selection);
        return selection as BitArray;
      }
      set
      {
        Attachments.Remove(SELECTION_ATTACHMENT_KEY);
        if (value != null)
        {
          Attachments.Add(SELECTION_ATTACHMENT_KEY, value);
        }
      }
    }

    /// <summary>
    /// Returns a new BitArray with the same bits, so later edits to the live selection leave the
    /// saved state unchanged. Returns null when no selection is stored.
    /// </summary>
    public BitArray GetSelectionState()
    {
      Attachments.TryGetValue(SELECTION_ATTACHMENT_KEY, out var selection);
      if (selection is not BitArray stateSave || stateSave == null)
        return null;
      return new BitArray(stateSave);
    }

    /// <summary>
    /// Merges the source layer's grid into this one through MergeGrids and stores the result
    /// through the GridLayer setter. This refreshes the caches even when the grid was written in
    /// place.
    /// </summary>
    public bool Merge(ElevationLayerVariables sourceLayer)
    {
      var merged = MergeGrids(sourceLayer?.GridLayer, GridLayer);
      if (merged != null)
      {
        GridLayer = merged;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Same as the layer overload but takes a bare grid layer; source cells win wherever they hold
    /// data.
    /// </summary>
    public bool Merge(SerializableGridLayer sourceLayer)
    {
      var merged = MergeGrids(sourceLayer, GridLayer);
      if (merged != null)
      {
        GridLayer = merged;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Nulls every cell of this layer that lies under data in maskLayer. Returns true when no
    /// non-null cell remains.
    /// </summary>
    public bool Clear(ElevationLayerVariables maskLayer)
    {
      return ClearGrid(maskLayer.GridLayer, this);
    }

    /// <summary>
    /// Static form of Merge: writes the merged grid into target.GridLayer and returns true.
    /// </summary>
    public static bool MergeGrids(ElevationLayerVariables source, ElevationLayerVariables target)
    {
      var merged = MergeGrids(source.GridLayer, target.GridLayer);
      if (merged != null)
      {
        target.GridLayer = merged;
        return true;
      }
      return false;
    }

    /// <summary>
    /// If the target envelope contains the source, the target grid is updated in place and only
    /// cells where the source has data change. Otherwise a new grid covering both envelopes is
    /// built at the target's cell size, rounded up to whole cells: a target from X 0, width 100,
    /// and a source from X 50, width 80, with 2-unit cells give ceil(130 / 2) = 65 columns. Each
    /// output cell samples the inputs at its center. Rows run in parallel, and each row writes only
    /// its own cells.
    /// </summary>
    public static SerializableGridLayer MergeGrids(SerializableGridLayer source, SerializableGridLayer target)
    {
      var targetEnvelope = target.Envelope;
      var sourceEnvelope = source.Envelope;
      Rect outputEnvelope;

      int outputColumns;
      int outputRows;

      SerializableGridLayer outputLayer = null;
      bool newGrid = false;
      // Rect.Contains is true only when the source lies wholly inside the target, edges included.
      if (targetEnvelope.Contains(sourceEnvelope))
      {
        outputLayer = target;
        outputEnvelope = targetEnvelope;
        outputColumns = target.Grid.GetLength(0);
        outputRows = target.Grid.GetLength(1);
        outputLayer.Grid = outputLayer.Grid;  // make sure any compressed string value is unloaded and updated when saved.
      }
      else
      {
        var left = Math.Min(sourceEnvelope.X, targetEnvelope.X);
        var bottom = Math.Min(sourceEnvelope.Y, targetEnvelope.Y);
        double right =
            Math.Max(sourceEnvelope.X + sourceEnvelope.Width, targetEnvelope.X + targetEnvelope.Width);
        double top =
            Math.Max(sourceEnvelope.Y + sourceEnvelope.Height, targetEnvelope.Y + targetEnvelope.Height);

        outputColumns = (int)Math.Ceiling((right - left) / target.PixelSize);
        outputRows = (int)Math.Ceiling((top - bottom) / target.PixelSize);
        // The envelope is widened to whole cells from its lower-left corner, so the right and top
        // edges can extend past both inputs.
        outputEnvelope = new Rect(left, bottom, outputColumns * target.PixelSize, outputRows * target.PixelSize);

        var outputRaster = new RasterStore()
        {
          Envelope = outputEnvelope,
          NullValue = target.NullValue,
          UTMNS = target.UtmNS,
          UTMZone = target.UtmZone
        };
        outputRaster.SetGrid(new double[outputColumns, outputRows]);
        outputLayer = outputRaster.ToSerializableGridLayer();
        newGrid = true;
      }

      // put the two grids in the output grid
      double[,] outGrid = outputLayer.Grid;
      Parallel.For(0, outputRows, row =>
      {
        for (var col = 0; col < outputColumns; col++)
        {
          var UTM = RasterMorphs.GridPoint2UTM(outGrid, outputEnvelope, col, row);
          double sourceValue = source.Grid.GetRasterValue(sourceEnvelope, source.NullValue, UTM.X, UTM.Y);
          // A new grid starts empty, so target values are filled in where the source has none. In
          // the in-place case, the target cells already hold their values.
          if (newGrid)
          {
            if (sourceValue != source.NullValue)
              outGrid[col, row] = sourceValue;
            else
              outGrid[col, row] = target.Grid.GetRasterValue(target.Envelope, target.NullValue, UTM.X, UTM.Y);
          }
          else
          {
            if (sourceValue != source.NullValue)
              outGrid[col, row] = sourceValue;
          }
        }
      });

      // When the source fits inside the target, the target grid is written in place and the
      // target layer itself is returned, so callers reassign it and refresh dependent caches.
      return outputLayer;
    }

    /// <summary>
    /// Works on the target's own grid in place. Every cell whose center lands on a non-null mask
    /// cell becomes the target null value; the mask is sampled by position, so its envelope and
    /// cell size may differ from the target's. Returns true when no non-null cell is left, meaning
    /// the layer is empty, and false otherwise. Bounds of the remaining data are gathered under
    /// boundsLock because rows run in parallel.
    /// </summary>
    public static bool ClearGrid(SerializableGridLayer mask, ElevationLayerVariables target)
    {
      var sourceEnvelope = mask.Envelope;
      var targetLayer = target.GridLayer;
      var outputEnvelope = targetLayer.Envelope;
      var outputNullValue = targetLayer.NullValue;
      double[,] outGrid = targetLayer.Grid;
      int outputColumns = outGrid.GetLength(0);
      int outputRows = outGrid.GetLength(1);
      double[,] maskGrid = mask.Grid;
      bool isEmpty = true;
      int minNotNullCol = int.MaxValue;
      int maxNotNullCol = int.MinValue;
      int minNotNullRow = int.MaxValue;
      int maxNotNullRow = int.MinValue;
      object boundsLock = new object();

      Parallel.For(0, outputRows, row =>
      {
        for (var col = 0; col < outputColumns; col++)
        {
          var UTM = RasterMorphs.GridPoint2UTM(outGrid, outputEnvelope, col, row);
          var maskValue = maskGrid.GetRasterValue(sourceEnvelope, mask.NullValue, UTM.X, UTM.Y);
          if (maskValue != mask.NullValue)
            outGrid[col, row] = outputNullValue;
          else
          {
            if (outGrid[col, row] != outputNullValue)
            {
              lock (boundsLock)
              {
                if (col < minNotNullCol)
                  minNotNullCol = col;
                if (row < minNotNullRow)
                  minNotNullRow = row;
                if (col > maxNotNullCol)
                  maxNotNullCol = col;
                if (row > maxNotNullRow)
                  maxNotNullRow = row;
                isEmpty = false;
              }
            }
          }
        }
      });

      targetLayer.Grid = targetLayer.Grid;  // make sure it is updated for serialization.
      if (isEmpty)
        return true;
      return false;
    }

    /// <summary>
    /// Copies the inclusive column range firstCol..lastCol and the inclusive row range
    /// firstRow..lastRow into a new layer, counting rows from the top. With 2-unit cells and an
    /// envelope at (0, 0) that is 16 high, columns 2..5 and rows 1..3 give a 4x3 grid whose left
    /// edge is 0 + 2 * 2 = 4 and whose bottom is 0 + 16 - 1 * 2 - 3 * 2 = 8. Returns null when a
    /// last index is below its first. Keeping indexes inside the grid is the caller's
    /// responsibility.
    /// </summary>
    public static SerializableGridLayer ClipMargins(SerializableGridLayer gridLayer,
     int firstCol, int lastCol, int firstRow, int lastRow)
    {
      var grid = gridLayer.Grid;
      grid.GetLength(0);
      grid.GetLength(1);
      var cellSize = gridLayer.PixelSize;

      int outputCols = lastCol - firstCol + 1;
      int outputRows = lastRow - firstRow + 1;
      if (outputCols <= 0 || outputRows <= 0)
        return null;
      var outputNullValue = gridLayer.NullValue;
      var outGrid = new double[outputCols, outputRows];

      for (int col = 0; col < outputCols; col++)
      {
        for (int row = 0; row < outputRows; row++)
        {
          outGrid[col, row] = grid[col + firstCol, row + firstRow];
        }
      }

      double height = outputRows * cellSize;
      double width = outputCols * cellSize;
      var left = gridLayer.Envelope.X + firstCol * cellSize;
      var bottom = gridLayer.Envelope.Y + gridLayer.Envelope.Height - firstRow * cellSize - height;
      var outputEnvelope = new Rect(left, bottom, width, height);

      var outputRaster = new RasterStore()
      {
        Envelope = outputEnvelope,
        NullValue = outputNullValue,
        UTMNS = gridLayer.UtmNS,
        UTMZone = gridLayer.UtmZone
      };
      outputRaster.SetGrid(outGrid);

      return outputRaster.ToSerializableGridLayer();
    }

    /// <summary>
    /// Builds a separate SerializableGridLayer object around the current grid, with this layer's
    /// envelope, null value and UTM zone.
    /// </summary>
    public SerializableGridLayer GetGridState()
    {
      var raster = new RasterStore()
      {
        Envelope = GridLayer.Envelope,
        NullValue = GridLayer.NullValue,
        UTMNS = GridLayer.UtmNS,
        UTMZone = GridLayer.UtmZone
      };
      raster.SetGrid(GridLayer.Grid);
      return raster.ToSerializableGridLayer();
    }

    public override string ToString()
    {
      return DisplayName;
    }

    /// <summary>
    /// Returns the union of all grid envelopes. A null or empty list gives an empty Rect at (0, 0),
    /// and one layer gives its own envelope. Envelopes at (0, 0) and (5, -5), each 10x10, give a
    /// union from (0, -5) to (15, 10), i.e. 15 by 15. Every layer needs a GridLayer.
    /// </summary>
    public static Rect GetExtent(IReadOnlyList<ElevationLayerVariables> list)
    {
      if (list == null || list.Count == 0)
        return new Rect();
      var layer = list[0];

      if (list.Count == 1)
        return layer.GridLayer.Envelope;

      var left = layer.GridLayer.Envelope.X;
      var bottom = layer.GridLayer.Envelope.Y;
      var rightEnvelope = layer.GridLayer.Envelope.X + layer.GridLayer.Envelope.Width;
      var right = rightEnvelope;
      var topEnvelope = layer.GridLayer.Envelope.Y + layer.GridLayer.Envelope.Height;
      var top = topEnvelope;

      for (int i = 1; i < list.Count; i++)
      {
        var envelope1 = list[i].GridLayer.Envelope;
        if (envelope1.X < left)
          left = envelope1.X;
        if (envelope1.Y < bottom)
          bottom = envelope1.Y;
        if (envelope1.X + envelope1.Width > right)
          right = envelope1.X + envelope1.Width;
        if (envelope1.Y + envelope1.Height > top)
          top = envelope1.Y + envelope1.Height;
      }

      return new Rect(left, bottom, right - left, top - bottom);
    }

    /// <summary>
    /// Same union, for bare grid layers.
    /// </summary>
    public static Rect GetExtent(List<SerializableGridLayer> list)
    {
      if (list == null || list.Count == 0)
        return new Rect();
      var layer = list[0];

      if (list.Count == 1)
        return layer.Envelope;

      var left = layer.Envelope.X;
      var bottom = layer.Envelope.Y;
      var rightEnvelope = layer.Envelope.X + layer.Envelope.Width;
      var right = rightEnvelope;
      var topEnvelope = layer.Envelope.Y + layer.Envelope.Height;
      var top = topEnvelope;

      for (int i = 1; i < list.Count; i++)
      {
        var envelope1 = list[i].Envelope;
        if (envelope1.X < left)
          left = envelope1.X;
        if (envelope1.Y < bottom)
          bottom = envelope1.Y;
        if (envelope1.X + envelope1.Width > right)
          right = envelope1.X + envelope1.Width;
        if (envelope1.Y + envelope1.Height > top)
          top = envelope1.Y + envelope1.Height;
      }

      return new Rect(left, bottom, right - left, top - bottom);
    }

    /// <summary>
    /// Builds list1 minus list2 on a grid covering the union of list1's envelopes, at the first
    /// layer's cell size and null value, rounded up to whole cells: a 101-unit union with 2-unit
    /// cells becomes 51 columns and 102 units. At each cell center both lists are sampled in
    /// priority order, and a difference is kept only where both have data. Returns null when the
    /// lists never overlap. Otherwise the result is a METERS DifferenceSurface, and the out layer
    /// holds the list2 values at the same cells, null elsewhere.
    /// </summary>
    public static ElevationLayerVariables CreateDifferenceLayer(IReadOnlyList<ElevationLayerVariables> list1,
        IReadOnlyList<ElevationLayerVariables> list2, out SerializableGridLayer combinedSourcesGridLayer)
    {
      combinedSourcesGridLayer = null;
      if (list1 == null || list2 == null || list1.Count == 0 || list2.Count == 0)
        return null;
      var layer1 = list1[0];
      var cellSize = layer1.GridLayer.PixelSize;

      var extent = GetExtent(list1);

      int columns = (int)Math.Ceiling(extent.Width / cellSize);
      int rows = (int)Math.Ceiling(extent.Height / cellSize);

      extent = new Rect(extent.X, extent.Y, columns * cellSize, rows * cellSize);
      var grid = new double[columns, rows];
      var clippedDesignsGrid = new double[columns, rows];

      var cellSizeHalf = cellSize / 2.0;

      double nullValue = layer1.GridLayer.NullValue;

      int minNotNullCol = int.MaxValue;
      int maxNotNullCol = int.MinValue;
      int minNotNullRow = int.MaxValue;
      int maxNotNullRow = int.MinValue;
      bool isEmpty = true;
      var lockStats = new object();

      Parallel.For(0, rows, (row) =>
      {
        for (int col = 0; col < columns; col++)
        {
          clippedDesignsGrid[col, row] = nullValue;

          var point = new Point(extent.X + col * cellSize + cellSizeHalf,
              extent.Y + extent.Height - (row * cellSize) - cellSizeHalf);

          var value = nullValue;
          var layer1Value = GetElevation(list1, point);
          if (layer1Value != null)
          {
            double? layer2Value = GetElevation(list2, point);
            if (layer2Value != null)
            {
              // Positive where list1 is higher: a design at 105 over an original at 102 stores 3.
              value = (double)layer1Value - (double)layer2Value;
              // handle stats
              lock (lockStats)
              {
                if (col < minNotNullCol)
                  minNotNullCol = col;
                if (row < minNotNullRow)
                  minNotNullRow = row;
                if (col > maxNotNullCol)
                  maxNotNullCol = col;
                if (row > maxNotNullRow)
                  maxNotNullRow = row;
                isEmpty = false;
              }
              clippedDesignsGrid[col, row] = (double)layer2Value;
            }
          }

          grid[col, row] = value;
        }
      });
      // A single overlapping cell is enough to clear isEmpty and produce a result.
      if (isEmpty)
        return null;

      var fullRaster = new RasterStoreFast()
      {
        Envelope = extent,
        NullValue = layer1.GridLayer.NullValue,
        UTMNS = layer1.GridLayer.UtmNS,
        UTMZone = layer1.GridLayer.UtmZone,
        Grid = grid
      };
      var differenceLayer = fullRaster.ToSerializableGridLayer();

      ElevationLayerVariables ret = new ElevationLayerVariables(false, 100, differenceLayer)
      {
        DataUnits = "METERS",
        SurfaceType = SurfaceType.DifferenceSurface
      };

      var clippedDesignsRaster = new RasterStoreFast()
      {
        Envelope = extent,
        NullValue = layer1.GridLayer.NullValue,
        UTMNS = layer1.GridLayer.UtmNS,
        UTMZone = layer1.GridLayer.UtmZone,
        Grid = clippedDesignsGrid
      };
      combinedSourcesGridLayer = clippedDesignsRaster.ToSerializableGridLayer();
      return ret;
    }

    /// <summary>
    /// Aligned cell for cell with the design layer: same size and envelope, with the stored design
    /// value minus the first source that has data at the cell center. Unlike the list overload, it
    /// returns a layer even when nothing overlaps, filled with null values. The out layer holds the
    /// sampled source values wherever a difference was stored.
    /// </summary>
    public static ElevationLayerVariables CreateDifferenceLayer(ElevationLayerVariables designLayer,
     List<ElevationLayerVariables> sourcesList,
        out SerializableGridLayer clippedSourceGridLayer)
    {
      clippedSourceGridLayer = null;
      if (designLayer == null || sourcesList == null || sourcesList.Count == 0)
        return null;
      var cellSize = designLayer.GridLayer.PixelSize;

      var extent = designLayer.GridLayer.Envelope;

      int columns = designLayer.GridLayer.Grid.GetLength(0);
      int rows = designLayer.GridLayer.Grid.GetLength(1);

      var grid = new double[columns, rows];
      var clippedSourceGrid = new double[columns, rows];

      var designLayerGrid = designLayer.GridLayer.Grid;

      var cellSizeHalf = cellSize / 2.0;

      double nullValue = designLayer.GridLayer.NullValue;

      Parallel.For(0, rows, (row) =>
      {
        for (int col = 0; col < columns; col++)
        {
          clippedSourceGrid[col, row] = nullValue;

          var point = new Point(extent.X + col * cellSize + cellSizeHalf,
              extent.Y + extent.Height - (row * cellSize) - cellSizeHalf);

          var value = nullValue;
          var designLayerValue = designLayerGrid[col, row];
          if (designLayerValue != nullValue)
          {
            var layer2Value = ElevationLayerVariables.GetElevation(sourcesList, point);
            if (layer2Value != null)
            {
              value = designLayerValue - (double)layer2Value;
              clippedSourceGrid[col, row] = (double)layer2Value;
            }
          }

          grid[col, row] = value;
        }
      });

      // get the difference grid
      {
        var fullRaster = new RasterStore()
        {
          Envelope = extent,
          NullValue = designLayer.GridLayer.NullValue,
          UTMNS = designLayer.GridLayer.UtmNS,
          UTMZone = designLayer.GridLayer.UtmZone
        };
        fullRaster.SetGrid(grid);
        var differenceLayer = fullRaster.ToSerializableGridLayer();

        ElevationLayerVariables ret = new ElevationLayerVariables(false, 100, differenceLayer)
        {
          DataUnits = "METERS",
          SurfaceType = SurfaceType.DifferenceSurface
        };

        // get the clipped original surface grid
        var clippedSourceRaster = new RasterStore()
        {
          Envelope = extent,
          NullValue = designLayer.GridLayer.NullValue,
          UTMNS = designLayer.GridLayer.UtmNS,
          UTMZone = designLayer.GridLayer.UtmZone
        };
        clippedSourceRaster.SetGrid(clippedSourceGrid);
        clippedSourceGridLayer = clippedSourceRaster.ToSerializableGridLayer();

        return ret;
      }
    }

    /// <summary>
    /// Makes an all-null grid over extent using paramsSource's cell size, null value and UTM zone,
    /// widening the extent to whole cells. For example, 25 by 10 with 2-unit cells becomes 13 by 5
    /// cells, covering 26 by 10.
    /// </summary>
    public static SerializableGridLayer CreateSerializableGridLayer(SerializableGridLayer paramsSource, Rect extent)
    {
      var cellSize = paramsSource.PixelSize;

      var columns = (int)Math.Ceiling(extent.Width / cellSize);
      var rows = (int)Math.Ceiling(extent.Height / cellSize);
      extent = new Rect(extent.X, extent.Y, columns * cellSize, rows * cellSize);
      var raster = new RasterStore()
      {
        Envelope = extent,
        NullValue = paramsSource.NullValue,
        UTMNS = paramsSource.UtmNS,
        UTMZone = paramsSource.UtmZone
      };
      var grid = new double[columns, rows];
      var nullValue = paramsSource.NullValue;
      for (int row = 0; row < rows; row++)
      {
        for (int col = 0; col < columns; col++)
          grid[col, row] = nullValue;
      }

      raster.SetGrid(grid);
      return raster.ToSerializableGridLayer();
    }

    /// <summary>
    /// The first layer in enumeration order with an elevation at the point wins, so list order is
    /// priority order and later layers are not consulted. Each layer's interpolating GetElevation
    /// runs with its selection ignored.
    /// </summary>
    public static double? GetElevation(IEnumerable<ElevationLayerVariables> layers, Point point)
    {
      foreach (var layer in layers)
      {
        var value = layer.GetElevation(point);
        if (value != null)
          return value;
      }
      return null;
    }

    /// <summary>
    /// Same first-hit rule over bare grid layers, using raw cell values.
    /// </summary>
    public static double? GetElevation(IEnumerable<SerializableGridLayer> layers, Point point)
    {
      foreach (var layer in layers)
      {
        var value = GetElevation(layer, point);
        if (value != null)
          return value;
      }
      return null;
    }

    /// <summary>
    /// Flattens the layers into one METERS layer whose SurfaceType follows CombineSurfaceTypes; for
    /// example, an original with a difference layer gives a design. A null or empty list returns
    /// null.
    /// </summary>
    public static ElevationLayerVariables CombineSurfaces(List<ElevationLayerVariables> layers)
    {
      if (layers == null || layers.Count == 0)
        return null;

      SerializableGridLayer gridLayer = CombineToRaster(layers).ToSerializableGridLayer();

      ElevationLayerVariables ret = new ElevationLayerVariables(false, 100, gridLayer)
      {
        DataUnits = "METERS",
        SurfaceType = CombineSurfaceTypes(layers)
      };

      return ret;
    }

    /// <summary>
    /// Resamples all layers onto one grid over their combined extent, at the first layer's cell
    /// size and null value; where layers overlap, the earliest in the list supplies the value. When
    /// difference layers appear alongside real surfaces, they are held back from the first pass and
    /// then added onto cells that already have a surface value. Without a real surface, difference
    /// layers take part in the first pass like any other layer.
    /// </summary>
    public static RasterStoreFast CombineToRaster(List<ElevationLayerVariables> layers)
    {
      if (layers == null || layers.Count == 0)
        return null;
      var extent = GetExtent(layers);
      var firstGridLayer = layers[0].GridLayer;
      var cellSize = firstGridLayer.PixelSize;
      var cellSizeHalf = cellSize / 2.0;
      int columns = (int)Math.Ceiling(extent.Width / cellSize);
      int rows = (int)Math.Ceiling(extent.Height / cellSize);
      extent = new Rect(extent.X, extent.Y, columns * cellSize, rows * cellSize);
      var grid = new double[columns, rows];
      var nullValue = firstGridLayer.NullValue;
      bool hasDifferenceLayers = layers.Any(L => L.SurfaceType == SurfaceType.DifferenceSurface) &&
                                 layers.Any(L => L.IsRealSurface);
      var firstPassLayers = layers;
      if (hasDifferenceLayers)
        firstPassLayers = layers.Where(L => L.SurfaceType != SurfaceType.DifferenceSurface).ToList();

      Parallel.For(0, rows, (row) =>
      {
        for (var col = 0; col < columns; col++)
        {
          // Each output cell is sampled at its center, with row 0 at the top: column 3 with 2-unit
          // cells in an extent starting at X 100 is sampled at x 107.
          var point = new Point(extent.X + col * cellSize + cellSizeHalf,
            extent.Y + extent.Height - (row * cellSize) - cellSizeHalf);

          var value = ElevationLayerVariables.GetElevation(firstPassLayers, point);
          grid[col, row] = value != null ? (double)value : nullValue;
        }
      });

      // now deal with the difference grids (which must be added to the real surface designs or previous design combinations
      if (hasDifferenceLayers)
      {
        // Difference layers keep their own priority order: the first one with data at a cell
        // supplies the value.
        var differenceLayers = layers.Where(L => L.SurfaceType == SurfaceType.DifferenceSurface).ToList();
        var diffGrid = new double[columns, rows];
        Parallel.For(0, rows, (row) =>  // this holds all difference values that are not null (they may be zero yet us the right range on the map)
        {
          for (var col = 0; col < columns; col++)
          {
            var point = new Point(extent.X + col * cellSize + cellSizeHalf,
              extent.Y + extent.Height - (row * cellSize) - cellSizeHalf);

            var value = ElevationLayerVariables.GetElevation(differenceLayers, point);
            diffGrid[col, row] = value != null ? (double)value : nullValue;
          }
        });

        // now go through the difference grid and find out where it is NOT ZERO and output the difference to the point in the designGrid (not null)
        Parallel.For(0, rows, (row) =>
        {
          for (var col = 0; col < columns; col++)
          {
            // Only non-zero differences change a cell, and only where the first pass found a
            // surface. A base of 100 with a difference of -1.5 becomes 98.5, while a difference
            // over an empty cell is dropped.
            var diffValue = diffGrid[col, row];
            if (grid[col, row] != nullValue) // at a location where the output layer will become a design
            {
              if (diffValue != nullValue && diffValue != 0)  // the differnence layer has a not null difference value
                grid[col, row] += diffValue;  // combine into the designs resulting grid when the difference is NOT ZERO.
            }
          }
        });
      }

      var image = new RasterStoreFast()
      {
        Envelope = extent,
        NullValue = nullValue,
        UTMNS = firstGridLayer.UtmNS,
        UTMZone = firstGridLayer.UtmZone,
        Grid = grid
      };
      return image;
    }

    /// <summary>
    /// Assembles the report in a fixed order: cut and fill figures from the difference layer, a
    /// comparison of combined designs against combined originals, the maximum slope of a plane
    /// fitted to the designs, then the distribution table. Primary and secondary slopes are passed
    /// as NaN, so FormatSlopeStats prints only the maximum-slope block. The slope block is left out
    /// when no plane can be fitted.
    /// </summary>
    public static string GetStatisticsText(ElevationLayerVariables differenceLayer,
     ElevationLayerVariables combinedDesignsLayer, ElevationLayerVariables combinedOriginalsLayer,
     double? compactionRatio, double? importExport,
     string delimiter = null, bool showUnits = true)
    {
      string cutFillText = CalculateCutFillStats(differenceLayer.GridLayer,
          compactionRatio, importExport,
          delimiter, showUnits);

      string newSurfaceDifferencesText = CalculateNewSurfaceDifferencesStats(combinedOriginalsLayer.GridLayer,
        combinedDesignsLayer.GridLayer,
        delimiter, showUnits);

      string distributionTableText = GetZeroCenteredLayerDistributionTable(differenceLayer.GridLayer, delimiter, showUnits);

      string slopeText = string.Empty;
      var plane = combinedDesignsLayer.FitPlane();
      if (plane != null)
      {
        // The bearing is brought into 0..360 with a single wrap; for example, -30 becomes 330.
        var maxSlopeBearing = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(plane);
        if (maxSlopeBearing < 0.0)
          maxSlopeBearing += 360.0;
        else if (maxSlopeBearing > 360.0)
          maxSlopeBearing -= 360.0;
        var maxSlope = PlaneCalcs.CalculatePercentSlopeAlongBearing(plane, maxSlopeBearing);
        slopeText = FormatSlopeStats(double.NaN, double.NaN, double.NaN, double.NaN,
          maxSlopeBearing, maxSlope, delimiter, showUnits);
      }

      System.Text.StringBuilder sb = new StringBuilder();
      sb.AppendLine(cutFillText);
      sb.AppendLine(newSurfaceDifferencesText);
      sb.Append(slopeText);
      sb.AppendLine();
      sb.AppendLine(distributionTableText);
      return sb.ToString();
    }

    /// <summary>
    /// Treats each non-null cell as a difference: negative values are cut, positive values are
    /// fill, and zero counts toward the total area only. The cell area is PixelSize squared, e.g. 4
    /// for 2-unit cells, so a cell at -0.5 adds 4 to the cut area and -2 to the cut volume. The cut
    /// volume stays negative until CompileEarthWorksDetails takes its absolute value, while maxCut
    /// is flipped here to a positive depth.
    /// </summary>
    public static string CalculateCutFillStats(SerializableGridLayer gridLayer,
     double? compactionRatio, double? importExport,
     string delimiter = null, bool showUnits = true)
    {
      delimiter = delimiter ?? string.Empty;

      double totalCutVolume = 0.0;
      double totalCutArea = 0.0;
      double totalFillVolume = 0.0;
      double totalFillArea = 0.0;
      double totalArea = 0.0;
      double maxCut = 0.0;
      double maxFill = 0.0;

      double cellArea = gridLayer.PixelSize * 100.0 * gridLayer.PixelSize * 100.0 / 10000.0;  // cell area in square meters
      double nullValue = gridLayer.NullValue;
      double[,] differenceGrid = gridLayer.Grid;

      int columns = differenceGrid.GetLength(0);
      int rows = differenceGrid.GetLength(1);

      for (int col = 0; col < columns; col++)
      {
        for (int row = 0; row < rows; row++)
        {
          double val = differenceGrid[col, row];
          if (val != nullValue)
          {
            totalArea += cellArea;
            if (val < 0)
            {
              totalCutArea += cellArea;
              totalCutVolume += (cellArea * val);
              if (val < maxCut)
                maxCut = val;
            }
            else if (val > 0)
            {
              totalFillArea += cellArea;
              totalFillVolume += (cellArea * val);
              if (val > maxFill)
                maxFill = val;
            }
          }
        }
      }

      maxCut = -1.0 * maxCut;

      double? averageHaulDistance = null;
      // Haul is estimated only when both volumes exceed 0.1 and cut over fill lies strictly
      // between 0.5 and 2; cut -300 against fill 200 gives 1.5, so the estimate runs. A failure in
      // the estimate is reported through telemetry, and the report is still produced, without a
      // haul distance.
      double estimatedBiasJJ = Math.Abs(totalCutVolume) / totalFillVolume;
      if (totalFillVolume > 0.1 && Math.Abs(totalCutVolume) > 0.1 && estimatedBiasJJ > 0.5 && estimatedBiasJJ < 2.0)
      {
        try
        {
          RasterStoreFast currentRaster = gridLayer.ToRasterStore("Serialized Grid");

          // estimadte the haul and append the average haul distance to estimate all material is being hauled
          var trips = SurfaceLib.Haul.EstimateJJHauls(currentRaster, null, estimatedBiasJJ, out var totalStockpile);
          averageHaulDistance = SurfaceLib.Haul.AverageDistancePerCubicMeter(trips);
        }
        catch (Exception exc)
        {
          CommonLib.Telemetry.TrackException(exc, true, "Feature", "Haul");
        }
      }

      return CompileEarthWorksDetails(
        compactionRatio, importExport, delimiter, showUnits,
        totalCutVolume, totalCutArea, totalFillVolume, totalFillArea, totalArea, maxCut, maxFill, true,
        averageHaulDistance);
    }

    /// <summary>
    /// Volumes and areas arrive in cubic and square meters and are converted to the chosen units
    /// before formatting, and importExport is converted the same way. Each line is written as name,
    /// colon, delimiter and value. The heading is underlined with as many = signs as it has
    /// characters. Per-area volumes appear only when the converted total area is non-zero.
    /// </summary>
    public static string CompileEarthWorksDetails(
      double? compactionRatio, double? importExport, string delimiter, bool showUnits,
      double totalCutVolume, double totalCutArea, double totalFillVolume, double totalFillArea, double totalArea,
      double? maxCut, double? maxFill, bool heading = true, double? averageHaulMeters = null)
    {
      double? chosenUnitImportExport = null;
      if (importExport != null)
        chosenUnitImportExport = Units.CubicMeters2ChosenVolumeUnits((double)importExport);

      string notFluffedSuffix = Translation._("of uncompacted");
      string fluffedSuffix = Translation._("of compacted");
      totalCutVolume = Math.Abs(totalCutVolume);

      double chosenUnitTotalArea = Units.SquareMeters2ChosenAreaUnits(totalArea);
      double chosenUnitTotalCutArea = Units.SquareMeters2ChosenAreaUnits(totalCutArea);
      double chosenUnitTotalFillArea = Units.SquareMeters2ChosenAreaUnits(totalFillArea);

      double cubicMetersTotalCutVolumeUnfluffed = Units.CubicMeters2ChosenVolumeUnits(totalCutVolume);
      double cubicMetersTotalFillVolumeFluffed = Units.CubicMeters2ChosenVolumeUnits(totalFillVolume);

      string chosenAreaUnitAbbr = showUnits ? " " + Units.CurrentAreaUnitAbbreviation() : string.Empty;
      string chosenSolidVolumeUnitAbbr = showUnits ? " " + Units.CurrentSolidVolumeUnitAbbreviation() : string.Empty;
      string chosenVolumeFluffedUnitAbbr = (showUnits ? " " + Units.CurrentSolidVolumeUnitAbbreviation() : string.Empty) + " " + fluffedSuffix;
      string chosenVolumeUnfluffedUnitAbbr = (showUnits ? " " + Units.CurrentSolidVolumeUnitAbbreviation() : string.Empty) + " " + notFluffedSuffix;
      string chosenLengthUnitAbbr = showUnits ? " " + Units.CurrentLengthUnitAbbreviation() : string.Empty;

      StringBuilder sb = new StringBuilder();

      void addStat(string name, string valueAndUnits) =>
        sb.AppendLine(name + ": " + delimiter + valueAndUnits);

      // get earth works details
      if (heading)
      {
        string heading_ = Translation._("Earth works details");
        sb.AppendLine(heading_);
        sb.Append('=', heading_.Length).AppendLine();
      }

      double totalVolumePerUnitArea = double.NaN;
      double totalVolumePerUnitAreaFluffed = double.NaN;
      if (chosenUnitTotalArea != 0)
      {
        totalVolumePerUnitArea = cubicMetersTotalCutVolumeUnfluffed / chosenUnitTotalArea;
        totalVolumePerUnitAreaFluffed = cubicMetersTotalFillVolumeFluffed / chosenUnitTotalArea;
      }

      addStat(Translation._("Total area"), $"{chosenUnitTotalArea:N3}{chosenAreaUnitAbbr}");
      addStat(Translation._("Total cut area"), $"{chosenUnitTotalCutArea:N3}{chosenAreaUnitAbbr}");
      addStat(Translation._("Total fill area"), $"{chosenUnitTotalFillArea:N3}{chosenAreaUnitAbbr}");
      if (maxCut != null)
        addStat(Translation._("Max cut"), $"{Units.Meters2ChosenLengthUnits((double)maxCut):N3}{chosenLengthUnitAbbr}");
      if (maxFill != null)
        addStat(Translation._("Max fill"), $"{Units.Meters2ChosenLengthUnits((double)maxFill):N3}{chosenLengthUnitAbbr}");
      string volumePerAreaText = "";
      if (!double.IsNaN(totalVolumePerUnitArea))
      {
        volumePerAreaText = $"{delimiter} ({totalVolumePerUnitArea:N1}{chosenSolidVolumeUnitAbbr}/{Units.CurrentAreaUnitAbbreviation()})";
      }
      addStat(Translation._("Total cut volume"), $"{cubicMetersTotalCutVolumeUnfluffed:N0}{chosenVolumeUnfluffedUnitAbbr}{volumePerAreaText}");

      string volumePerAreaFluffedText = "";
      if (!double.IsNaN(totalVolumePerUnitAreaFluffed))
      {
        volumePerAreaFluffedText = $"{delimiter} ({totalVolumePerUnitAreaFluffed:N1}{chosenSolidVolumeUnitAbbr}/{Units.CurrentAreaUnitAbbreviation()})";
      }
      addStat(Translation._("Total fill volume"), $"{cubicMetersTotalFillVolumeFluffed:N0}{chosenVolumeFluffedUnitAbbr}{volumePerAreaFluffedText}");

      // Without a compaction ratio, 1.0 is used, and the compaction and import/export lines are
      // left out.
      double cr = compactionRatio ?? 1.0;
      string ratioText = Translation._("undefined");
      // The ratio needs both volumes. With only one present, the text names that case instead;
      // with neither, it stays undefined.
      if (totalFillVolume > 0 && totalCutVolume > 0)
      {
        var cutFillRatio = Math.Abs(totalCutVolume / totalFillVolume);
        ratioText = cutFillRatio.ToString("N2");
      }
      else if (totalFillVolume > 0)
        ratioText = Translation._("fill only");
      else if (totalCutVolume > 0)
        ratioText = Translation._("cut only");

      var cutFillTargetText = " (" + Translation._("target") + ")";
      var cutFillActualText = " (" + Translation._("actual") + ")";
      if (compactionRatio != null)
        addStat(Translation._("Compaction ratio"), $"{delimiter}{cr:N2}{cutFillTargetText}");
      addStat(Translation._("Cut/fill ratio"), ratioText + " (" + Translation._("Uncompacted cuts") + " / " + Translation._("compacted fill") + ")");

      if (compactionRatio != null)
      {
        // Actual import is compacted fill minus uncompacted cut divided by the ratio, in chosen
        // units. Fill 900, cut 1000 and ratio 1.25 give 900 - 800 = 100, which is labelled Import
        // and shown as 125 uncompacted and 100 compacted. A negative result is labelled Export and
        // shown by its magnitude.
        var importExportActual = cubicMetersTotalFillVolumeFluffed - cubicMetersTotalCutVolumeUnfluffed / cr;
        var ie = chosenUnitImportExport ?? 0.0;
        var importStr = Translation._("Import");
        var exportStr = Translation._("Export");
        // The target line appears only when importExport is given. Like the actual line, it shows
        // the uncompacted amount as the compacted amount times the ratio.
        var importExportTargetLabel = ie >= 0.0 ? importStr : exportStr;
        var importExportActualLabel = importExportActual >= 0.0 ? importStr : exportStr;
        if (importExport != null)
          addStat(importExportTargetLabel + cutFillTargetText,
                  $"{Math.Abs(ie * cr):N0}{chosenVolumeUnfluffedUnitAbbr} ({Math.Abs(ie):N0}{chosenVolumeFluffedUnitAbbr})");
        addStat(importExportActualLabel + cutFillActualText,
                $"{Math.Abs(importExportActual * cr):N0}{chosenVolumeUnfluffedUnitAbbr} ({Math.Abs(importExportActual):N0}{chosenVolumeFluffedUnitAbbr})");
      }
      // Printed in every report: uncompacted cut minus compacted fill, without the ratio, e.g.
      // 1000 - 900 = 100.
      addStat(Translation._("Uncompacted cuts") + " - " + Translation._("compacted fill"), $"{cubicMetersTotalCutVolumeUnfluffed - cubicMetersTotalFillVolumeFluffed:N0}{chosenSolidVolumeUnitAbbr}");

      if (averageHaulMeters != null)
      {
        var ave = (double)averageHaulMeters;
        var aveHaulCU = Units.Meters2ChosenLengthUnits(ave);
        addStat(Translation._("Average haul distance"), $"{aveHaulCU:N0}{chosenLengthUnitAbbr} ({Translation._("assuming no stockpile")})");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Bins non-null cells into nine equal bands centered on zero, plus open bands below and above.
    /// The band width comes from StatsHelpers.CalculateStepSize for six standard deviations split
    /// nine ways, chosen in display units and converted back to meters. With a width of 0.2,
    /// stepSize is 0.5 * 0.2 * 9 = 0.9, so the bands run from -0.9..-0.7 up to 0.7..0.9, with &lt;
    /// -0.9 and &gt; 0.9 outside. Each count is shown as an area, count times PixelSize squared, in
    /// chosen units rounded to two places.
    /// </summary>
    public static string GetZeroCenteredLayerDistributionTable(SerializableGridLayer gridLayer,
        string delimiter = null, bool showUnits = true)
    {
      int proportions = 9;

      delimiter = delimiter ?? "\t\t";
      var grid = gridLayer.Grid;
      double nullValue = gridLayer.NullValue;
      DataStatistics stats = new DataStatistics(grid, nullValue);

      // A grid whose minimum is not below its maximum, such as a flat one, has no spread to bin,
      // so a fixed message replaces the table.
      if (stats.Minimum >= stats.Maximum)
        return "No range of values present.";
      double delta = Units.ChosenLengthUnits2Meters(StatsHelpers.CalculateStepSize(Units.Meters2ChosenLengthUnits(stats.StandardDeviation * 6.0), proportions));
      var stepSize = 0.5 * delta * proportions;
      double rangeStart = -stepSize;
      Dictionary<string, int> dictDistribution = new Dictionary<string, int>();
      string lengthUnitAbbr = showUnits ? Units.CurrentLengthUnitAbbreviation() : string.Empty;
      string areaUnitAbbr = showUnits ? Units.CurrentAreaUnitAbbreviation() : string.Empty;

      int count = grid.CountCellsInRange(double.NegativeInfinity, rangeStart, nullValue);
      addDistributionEntry(dictDistribution,
          $"< {Math.Round(Units.Meters2ChosenLengthUnits(rangeStart), 10)}{lengthUnitAbbr}", count);
      for (int i = 1; i <= proportions; i++)
      {
        double start = rangeStart + delta * (i - 1);
        double end = rangeStart + delta * i;
        count = grid.CountCellsInRange(start, end, nullValue);
        addDistributionEntry(dictDistribution,
            Translation._("{0} to {1}{2}",
                Math.Round(Units.Meters2ChosenLengthUnits(start), 10),
                Math.Round(Units.Meters2ChosenLengthUnits(end), 10),
                lengthUnitAbbr), count);
      }

      count = grid.CountCellsInRange(stepSize, double.PositiveInfinity, nullValue);
      addDistributionEntry(dictDistribution,
          $"> {Units.Meters2ChosenLengthUnits(stepSize)}{lengthUnitAbbr}", count);

      StringBuilder strBuilder = new StringBuilder();
      strBuilder.AppendLine(Translation._("Cut/Fill Distribution"));
      strBuilder.AppendLine("=====================");
      foreach (var kvp in dictDistribution)
      {
        double volume = Math.Round(Units.SquareMeters2ChosenAreaUnits(kvp.Value * gridLayer.PixelSize * gridLayer.PixelSize), 2, MidpointRounding.AwayFromZero);
        strBuilder.Append(kvp.Key).Append(delimiter).Append(volume).Append(areaUnitAbbr).AppendLine();
      }
      return strBuilder.ToString();
    }

    /// <summary>
    /// Labels are rounded, so two bands can print the same text. Their counts are then summed into
    /// one entry, where Dictionary.Add would throw on the duplicate key.
    /// </summary>
    private static void addDistributionEntry(Dictionary<string, int> dictDistribution, string desc, int count)
    {
      if (dictDistribution.ContainsKey(desc))
      {
        dictDistribution[desc] += count;
      }
      else
      {
        dictDistribution.Add(desc, count);
      }
    }

    /// <summary>
    /// Compares an original surface with a new one over the new surface's envelope. When the
    /// envelopes differ, the original is cut to that envelope with GetGridSubset so both grids line
    /// up cell for cell. Both grids use the new surface's null value. Reports each mean in chosen
    /// length units, the percentage of area where the new surface is higher, and the share of the
    /// volume difference lying above the original, which reads undefined when both volume sums are
    /// zero.
    /// </summary>
    public static string CalculateNewSurfaceDifferencesStats(SerializableGridLayer originalSurface, SerializableGridLayer newSurface, string delimiter = null, bool showUnits = true)
    {
      StringBuilder strBuilder = new StringBuilder();
      delimiter = delimiter ?? string.Empty;
      RasterStore rs = originalSurface.ToRasterStore("Serialized Grid");
      double[,] grid1 = originalSurface.Grid;
      double[,] grid2 = newSurface.Grid;
      if (!Rect.Equals(originalSurface.Envelope, newSurface.Envelope))
        grid1 = rs.GetGridSubset(newSurface.Envelope);

      double nullValue = newSurface.NullValue;

      DataStatistics stats1 = new DataStatistics(grid1, nullValue);
      DataStatistics stats2 = new DataStatistics(grid2, nullValue);

      var chosenAreaUnitAbbr = showUnits ? " " + Units.CurrentLengthUnitAbbreviation() : string.Empty;
      var originalMean = Math.Round(Units.Meters2ChosenLengthUnits(stats1.Mean), 2);
      var newMean = Math.Round(Units.Meters2ChosenLengthUnits(stats2.Mean), 2);
      var percArea = Math.Round(100.0 * grid2.ProportionOfGridGreaterThanByArea(grid1, nullValue), 2);
      strBuilder.AppendLine(Translation._("Surface compare"));
      strBuilder.AppendLine("===============");
      strBuilder.AppendLine($"{Translation._("Elevation surface mean = ")}{delimiter}{originalMean}{chosenAreaUnitAbbr}");
      strBuilder.AppendLine($"{Translation._("New surface mean = ")}{delimiter}{newMean}{chosenAreaUnitAbbr}");
      strBuilder.AppendLine($"{Translation._("New surface % area higher than original = ")}{delimiter}{percArea}");

      double unitVolumeGreaterThan = grid2.UnitVolumeOfGridGreaterThan(grid1, nullValue);
      double unitVolumeLessThan = grid2.UnitVolumeOfGridLessThan(grid1, nullValue);
      double unitVolumeTotal = unitVolumeGreaterThan + unitVolumeLessThan;
      string percVolGreaterThanStr = Translation._("undefined");
      if (unitVolumeTotal != 0)
        percVolGreaterThanStr = Math.Round(100.0 * unitVolumeGreaterThan / unitVolumeTotal, 2).ToString();

      strBuilder.AppendLine($"{Translation._("New surface % vol. diff. higher than original = ")}{delimiter}{percVolGreaterThanStr}");

      return strBuilder.ToString();
    }

    /// <summary>
    /// Each block is printed only when its angle is not NaN, and a blank line separates the maximum
    /// block from any earlier one; with all three angles NaN, the result is empty. Slopes are
    /// percentages, and the primary and secondary values are printed with their sign reversed. When
    /// both the primary and maximum angles exist, the turn from the primary to the maximum
    /// direction is printed with its sign, e.g. + 15.0 deg.
    /// </summary>
    public static string FormatSlopeStats(
      double primarySlopeAngle, double primarySlope,
      double secondarySlopeAngle, double secondarySlope,
      double maximumSlopeAngle, double maximumSlope,
      string delimiter = null, bool showUnits = true)
    {
      StringBuilder sb = new StringBuilder();
      delimiter = delimiter ?? string.Empty;

      var degreesAbbr = showUnits ? Translation._("deg.") : string.Empty;

      sb.AppendLine("Plane setup");
      sb.AppendLine("===========");
      var v = false;
      if (!double.IsNaN(primarySlopeAngle))
      {
        sb.AppendLine($"Direction of primary slope (along row) = {delimiter}{primarySlopeAngle:F2}{degreesAbbr}{delimiter} ({UnitConversions.GetCardinalMark(primarySlopeAngle)})");
        if (!double.IsNaN(primarySlope))
          sb.AppendLine($"Primary slope = {-1.0 * primarySlope:F3}%");
        v = true;
      }
      if (!double.IsNaN(secondarySlopeAngle))
      {
        sb.AppendLine($"Direction of secondary slope (cross row) = {delimiter}{secondarySlopeAngle:F2}{degreesAbbr}{delimiter} ({UnitConversions.GetCardinalMark(secondarySlopeAngle)})");
        if (!double.IsNaN(secondarySlope))
          sb.AppendLine($"Secondary slope = {delimiter}{-1.0 * secondarySlope:F3}%");
        v = true;
      }
      if (!double.IsNaN(maximumSlopeAngle))
      {
        if (v)
          sb.AppendLine();
        if (!double.IsNaN(maximumSlope))
          sb.AppendLine($"{Translation._("Maximum slope = ")}{delimiter}{maximumSlope:F3}%");
        sb.AppendLine($"{Translation._("Direction of maximum slope")} = {delimiter}{maximumSlopeAngle:F2}{degreesAbbr}{delimiter} ({UnitConversions.GetCardinalMark(maximumSlopeAngle)})");
        if (!double.IsNaN(primarySlopeAngle))
        {
          var primaryDiff = AngleCalcs.DifferenceBetweenAngles(primarySlopeAngle, maximumSlopeAngle);
          sb.AppendLine($"{Translation._("(Primary slope direction")} {(Math.Sign(primaryDiff) < 0 ? "-" : "+")} {Math.Abs(primaryDiff):F1}{degreesAbbr})");
        }
        v = true;
      }
      if (!v)
        return string.Empty;

      return sb.ToString();
    }

    /// <summary>
    /// Returns the first layer in enumeration order with data at the point, skipping inactive
    /// layers when activeOnly is set; null when none has data.
    /// </summary>
    public static ElevationLayerVariables FindTopSurface(Point point, IEnumerable<ElevationLayerVariables> layers, bool activeOnly)
    {
      if (layers == null)
        return null;
      foreach (var layer in layers)
      {
        if (activeOnly && !layer.IsActive)
          continue;
        var pt = layer.GetElevation(point);
        if (pt != null)
          return layer;
      }
      return null;
    }

    /// <summary>
    /// Keeps non-null cells whose centers fall inside the boundary: a BoundaryLayerVariables, or
    /// the given part of a RegionLayerVariables, and also inside the selection when clipToSelection
    /// is set. Any other boundary type matches nothing, and a clip that leaves no cells returns
    /// null. The result is trimmed through ClipMargins to the bounding box of the kept cells, so
    /// cells kept in columns 3..7 of 10 give a 5-column layer. It comes back as a new unselected
    /// METERS layer with the default SurfaceType, OriginalSurface.
    /// </summary>
    public ElevationLayerVariables ClipToBoundary(LayerVariables boundary, RegionPolygon part, bool clipToSelection = false)
    {
      double[,] grid = GridLayer.Grid;

      int columnCount = grid.GetLength(0);
      int rowCount = grid.GetLength(1);

      Rect extent = GridLayer.Envelope;
      double cellSize = GridLayer.PixelSize;
      var cellSizeHalf = cellSize / 2.0;
      var nullValue = GridLayer.NullValue;
      var outputGrid = new double[columnCount, rowCount];
      int minNotNullCol = int.MaxValue;
      int maxNotNullCol = int.MinValue;
      int minNotNullRow = int.MaxValue;
      int maxNotNullRow = int.MinValue;
      bool isEmpty = true;
      var lockObject = new object();

      Parallel.For(0, rowCount, row =>
      {
        for (int col = 0; col < columnCount; col++)
        {
          var value = grid[col, row];
          if (value != nullValue)
          {
            var point = new Point(extent.X + col * cellSize + cellSizeHalf,
                extent.Y + extent.Height - row * cellSize - cellSizeHalf);

            var pointIn = false;
            if (boundary is BoundaryLayerVariables variables)
              pointIn = variables.IsPointInside(point);
            else if (boundary is RegionLayerVariables layerVariables)
              pointIn = layerVariables.IsPointInside(point, part);
            if (clipToSelection)
              pointIn = pointIn && IsPointSelected(point);
            if (!pointIn)
              value = nullValue;
            else
            {
              // The bounds are shared by the parallel rows, so they are updated under lockObject.
              lock (lockObject)
              {
                if (col < minNotNullCol)
                  minNotNullCol = col;
                if (row < minNotNullRow)
                  minNotNullRow = row;
                if (col > maxNotNullCol)
                  maxNotNullCol = col;
                if (row > maxNotNullRow)
                  maxNotNullRow = row;
                isEmpty = false;
              }
            }
          }

          outputGrid[col, row] = value;
        }
      });

      if (isEmpty)
        return null;

      var raster = new RasterStore()
      {
        Envelope = extent,
        NullValue = nullValue,
        UTMNS = GridLayer.UtmNS,
        UTMZone = GridLayer.UtmZone
      };

      raster.SetGrid(outputGrid);
      var layer = raster.ToSerializableGridLayer();
      // Trimming is skipped when the data already touches all four edges.
      if (minNotNullCol > 0 || minNotNullRow > 0 || maxNotNullCol < columnCount - 1 || maxNotNullRow < rowCount - 1)
        layer = ClipMargins(layer, minNotNullCol, maxNotNullCol, minNotNullRow, maxNotNullRow);

      return new ElevationLayerVariables(false, 100, layer)
      {
        DataUnits = "METERS"
      };
    }

    /// <summary>
    /// Produces at most one entry per active boundary layer or, with calculateParts, per polygon of
    /// a region layer, named after the layer, with ??? for an empty name. Part numbers count only
    /// parts that produced statistics: if the second of three parts fails, the other two are
    /// numbered (1) and (2).
    /// </summary>
    public static List<PartStatistics> CalculateDesignSurfaceStatistics(IEnumerable<GeometryLayerVariables> layers, IEnumerable<ElevationLayerVariables> surfaces, bool calculateParts)
    {
      var ret = new List<PartStatistics>();
      foreach (var layer in layers)
      {
        if (layer == null || !layer.IsActive)
          continue;
        if (calculateParts && layer is RegionLayerVariables)
        {
          var regionLayer = layer as RegionLayerVariables;
          int partCount = 1;
          foreach (var part in regionLayer.Polygons)
          {
            var stats = CalculateDesignSurfaceStatistics(layer, part, surfaces);
            if (stats != null)
            {
              var partName = layer.DisplayName;
              if (string.IsNullOrEmpty(partName))
                partName = "???";
              partName += " (" + partCount++ + ")";
              ret.Add(new PartStatistics { Statistics = stats, Title = partName, BoundaryLayer = layer, BoundaryPart = part });
            }
          }
        }
        else
        {
          var stats = CalculateDesignSurfaceStatistics(layer, null, surfaces);
          if (stats != null)
          {
            var partName = layer.DisplayName;
            if (string.IsNullOrEmpty(partName))
              partName = "???";
            ret.Add(new PartStatistics { Statistics = stats, Title = partName, BoundaryLayer = layer });
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// Picks the active design surface that best covers the boundary. Sample points are laid inside
    /// the polygon part, or inside the layer's bounding rectangle when part is null, spaced by the
    /// pixel size of the last active design surface found, or 2.0 when there is none. With exactly
    /// one design surface, it is returned at the first sample with data. Otherwise the surface with
    /// data at the most samples wins, and ties go to the earlier one. Returns null when no design
    /// surface is active or none covers a sample.
    /// </summary>
    public static ElevationLayerVariables FindDesignSurfaceByBoundary(GeometryLayerVariables layer, RegionPolygon part, IEnumerable<ElevationLayerVariables> surfaces)
    {
      var pixelSize = 2.0;
      var designLayerCount = 0;
      ElevationLayerVariables testDesignLayer = null;
      foreach (var surface in surfaces)
      {
        if (surface.IsActive && surface.SurfaceType == SurfaceType.DesignSurface)
        {
          designLayerCount++;
          pixelSize = surface.GridLayer.PixelSize;
        }
      }

      if (designLayerCount > 0)
      {
        List<Point> testPoints = new List<Point>();
        if (part != null)
        {
          // A part lists vertex indexes into layer.Vertices, so its outline is rebuilt from them.
          List<Point> polygon = new List<Point>(part.Count);
          for (int i = 0; i < part.Count; i++)
            polygon.Add(layer.Vertices[part[i]]);
          testPoints = Shapes2DHelper.PolygonMath.GetPointsWithinPolygonByScanLineOblique(polygon, pixelSize);
        }
        else
        {
          var left = 0.0;
          var bottom = 0.0;
          var right = 0.0;
          var top = 0.0;
          layer.GetExtent(out left, out bottom, out right, out top);
          testPoints = Shapes2DHelper.PolygonMath.GetPointsWithinPolygonByScanLineOblique(new List<Point>()
                      {
                          new Point(left, bottom),
                          new Point(right, bottom),
                          new Point(right, top),
                          new Point(left, top)
                      }, pixelSize);
        }

        int testcountMax = 0;
        foreach (var testLayer in surfaces)
        {
          if (testLayer.IsActive && testLayer.SurfaceType == SurfaceType.DesignSurface)
          {
            var testCount = 0;
            foreach (var point in testPoints)
            {
              var testPt = testLayer.GetElevation(point);
              if (testPt != null)
              {
                if (designLayerCount == 1)
                  return testLayer;
                testCount++;
              }
            }
            if (testCount > testcountMax)
            {
              testcountMax = testCount;
              testDesignLayer = testLayer;
            }
          }
        }
      }
      return testDesignLayer;
    }

    /// <summary>
    /// Runs the whole chain for one boundary or part: find the best design surface, clip it to the
    /// boundary, subtract the active original surfaces, report cut and fill without compaction or
    /// import figures, compare the clipped originals with the clipped design, and add the slope.
    /// Any step that finds nothing, including no active original surface, ends with null.
    /// </summary>
    public static string CalculateDesignSurfaceStatistics(GeometryLayerVariables layer, RegionPolygon part, IEnumerable<ElevationLayerVariables> surfaces,
        double? primaryAngle = null, double? primarySlope = null,
        double? secondaryAngle = null, double? secondarySlope = null,
        double? maxSlopeAngle = null, double? maxSlope = null)
    {
      ElevationLayerVariables designSurface = FindDesignSurfaceByBoundary(layer, part, surfaces);
      if (designSurface == null)
        return null;

      var clipped = designSurface.ClipToBoundary(layer, part);
      if (clipped == null)
        return null;

      var originalSurfaces = new List<ElevationLayerVariables>();

      foreach (var testLayer in surfaces)
      {
        if (testLayer.IsActive && testLayer.SurfaceType == SurfaceType.OriginalSurface)
          originalSurfaces.Add(testLayer);
      }
      if (originalSurfaces.Count == 0)
        return null;

      var boundaryList = new List<ElevationLayerVariables>();
      boundaryList.Add(clipped);
      var difference = ElevationLayerVariables.CreateDifferenceLayer(boundaryList, originalSurfaces, out var clippedSource);
      if (difference == null)
        return null;

      var differenceLayer = difference.GridLayer;

      double? compactionRatio = null;
      double? importExport = null;

      var cutFillText = CalculateCutFillStats(differenceLayer,
          compactionRatio, importExport);

      string newSurfaceDifferencesText = CalculateNewSurfaceDifferencesStats(clippedSource,
        clipped.GridLayer);

      string slopeText = string.Empty;
      // Missing primary and secondary values become NaN, so FormatSlopeStats leaves those blocks
      // out.
      if (primaryAngle == null)
        primaryAngle = double.NaN;
      if (primarySlope == null)
        primarySlope = double.NaN;
      if (secondaryAngle == null)
        secondaryAngle = double.NaN;
      if (secondarySlope == null)
        secondarySlope = double.NaN;

      // When both the maximum angle and slope are given, they are printed as passed. Otherwise
      // both come from a plane fitted to the clipped design, with the percent slope negated before
      // formatting and the bearing wrapped into 0..360.
      if (maxSlopeAngle != null && maxSlope != null)
      {
        slopeText = FormatSlopeStats((double)primaryAngle, (double)primarySlope, (double)secondaryAngle, (double)secondarySlope, (double)maxSlopeAngle, (double)maxSlope);
      }
      else
      {
        var plane = clipped.FitPlane();
        if (plane != null)
        {
          maxSlopeAngle = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(plane);
          if (maxSlopeAngle < 0.0)
            maxSlopeAngle += 360.0;
          else if (maxSlopeAngle > 360.0)
            maxSlopeAngle -= 360.0;
          maxSlope = -PlaneCalcs.CalculatePercentSlopeAlongBearing(plane, (double)maxSlopeAngle);
          slopeText = FormatSlopeStats((double)primaryAngle, (double)primarySlope, (double)secondaryAngle, (double)secondarySlope, (double)maxSlopeAngle, (double)maxSlope);
        }
      }
      System.Text.StringBuilder sb = new StringBuilder();
      sb.AppendLine(cutFillText);
      sb.AppendLine(newSurfaceDifferencesText);
      sb.Append(slopeText);
      return sb.ToString();
    }

    /// <summary>
    /// Fits a plane to the non-null cells and returns three coefficients, or null when the grid has
    /// no such cells. The first two fit coefficients are divided by the cell size, with the first
    /// also negated, and the third is kept. When the fit matrix is singular, a flat plane at the
    /// mean elevation is returned instead, e.g. { 0, 0, 104.2 }.
    /// </summary>
    public double[] FitPlane()
    {
      var grid = GridLayer.Grid;
      var nullValue = GridLayer.NullValue;
      var cellSize = GridLayer.PixelSize;

      double[] plane = null;
      DataStatistics stats = new DataStatistics(GridLayer.Grid, GridLayer.NullValue);
      if (stats.Count > 0)
      {
        try
        {
          FitPlaneToGrid.GetPlaneOfBestFit(grid, out var planeCoefs, nullValue);

          plane = new double[] { planeCoefs[0] / cellSize * -1.0, planeCoefs[1] / cellSize, planeCoefs[2] };
        }
        catch (TopoLib.MatrixMath.SingularMatrixException)
        {
          plane = new double[] { 0, 0, stats.Mean };
        }
      }

      return plane;
    }

    /// <summary>
    /// Adds verticalOffset to cells in place: to every cell when ignoreSelection is true, and
    /// otherwise only to selected cells. With no selection stored, IsPointSelected reports every
    /// cell as selected. Reassigning Grid afterwards, as in MergeGrids, keeps the saved string form
    /// in step with the edit.
    /// </summary>
    public void OffsetSurface(double verticalOffset, bool ignoreSelection = true)
    {
      var grid = GridLayer.Grid;
      int columnCount = grid.GetLength(0);
      int rowCount = grid.GetLength(1);

      Parallel.For(0, rowCount, row =>
      {
        for (int col = 0; col < columnCount; col++)
        {
          // Null cells get the offset too: the default null value, double.MaxValue, stays as it is,
          // while any other null value shifts.
          if (ignoreSelection || IsPointSelected(col, row))
            grid[col, row] = grid[col, row] + verticalOffset;
        }
      });

      GridLayer.Grid = grid;
    }

    /// <summary>
    /// Adds a tilt plus a fixed offset in place. The tilt is zero along the line through axisPoint
    /// at right angles to the axis-to-tip direction and grows linearly with signed distance from
    /// that line, reaching offsetAtTipPoint at tipPoint. A zero tip offset reduces to
    /// OffsetSurface. As in OffsetSurface, null cells are shifted too, and the selection applies
    /// unless ignoreSelection is true.
    /// </summary>
    public void TipAndOffsetSurface(Point axisPoint, Point tipPoint, double offsetAtTipPoint, double fixedVerticalOffset,
        bool ignoreSelection = true)
    {
      if (offsetAtTipPoint == 0.0)
      {
        OffsetSurface(fixedVerticalOffset, ignoreSelection);
        return;
      }
      var grid = GridLayer.Grid;
      int columnCount = grid.GetLength(0);
      int rowCount = grid.GetLength(1);

      var extent = GridLayer.Envelope;
      var cellSize = GridLayer.PixelSize;
      var cellSizeHalf = cellSize / 2.0;

      var dx = tipPoint.X - axisPoint.X;
      var dy = tipPoint.Y - axisPoint.Y;

      GridLayer.Grid = grid;
      // A horizontal axis-to-tip line needs no rotation, and the tilt depends on x alone. With
      // axis (0, 0), tip (10, 0) and offset 2, a cell centered at x 5 gets +1 and one at x -5 gets
      // -1.
      if (dy == 0)
      {
        Parallel.For(0, rowCount, row =>
        {
          for (var col = 0; col < columnCount; col++)
          {
            var xVal = (extent.X + col * cellSize + cellSizeHalf - axisPoint.X) / dx * offsetAtTipPoint;
            if (ignoreSelection || IsPointSelected(col, row))
              grid[col, row] = grid[col, row] + xVal + fixedVerticalOffset;
          }
        });
        return;
      }

      // A vertical line likewise tilts by y alone, with row centers measured down from the top
      // edge.
      if (dx == 0)
      {
        Parallel.For(0, rowCount, row =>
        {
          for (var col = 0; col < columnCount; col++)
          {
            var yVal = (extent.Y + extent.Height - row * cellSize - cellSizeHalf - axisPoint.Y) / dy * offsetAtTipPoint;
            if (ignoreSelection || IsPointSelected(col, row))
              grid[col, row] = grid[col, row] + yVal + fixedVerticalOffset;
          }
        });
        return;
      }
      // General case: the tilt axis runs at right angles to the axis-to-tip line, and each cell's
      // signed distance to it, divided by the tip's signed distance, scales offsetAtTipPoint. For
      // axis (0, 0) and tip (10, 10), the rotation is -45 degrees, wrapped to 315, and tan gives
      // slope -1, so A = -1, B = -1 and C = 0. The tip scores -20 / sqrt 2 and the cell at (5, 5)
      // scores -10 / sqrt 2, half as much, so it receives half the offset. This loop runs on one
      // thread.
      var rotation = Math.Atan2(dy, dx) - Math.PI / 2.0; // convert to the offset axis rotational system
      if (rotation < 0.0)
        rotation += 2.0 * Math.PI; // rotate rotation 360 degrees

      var slopeOfTiltAxis = Math.Tan(rotation);  // y = m(x- x1) + y1 passes through offsetAxis point with slope m
      var A = slopeOfTiltAxis;
      var B = -1.0;
      var C = axisPoint.Y - slopeOfTiltAxis * axisPoint.X;
      var denominator = Math.Sqrt(A * A + B * B);
      var offsetTestPtVal = (A * tipPoint.X + B * tipPoint.Y + C) / denominator;

      for (int row = 0; row < rowCount; row++)
      {
        for (int col = 0; col < columnCount; col++)
        {
          double ptX = extent.X + col * cellSize + cellSizeHalf;
          double ptY = extent.Y + extent.Height - row * cellSize - cellSizeHalf;
          var numerator = A * ptX + B * ptY + C;
          var offset = (numerator / denominator) / offsetTestPtVal * offsetAtTipPoint;
          if (ignoreSelection || IsPointSelected(col, row))
            grid[col, row] = grid[col, row] + offset + fixedVerticalOffset;
        }
      }
    }

    /// <summary>
    /// Throws when the control points and offsets differ in count. A thin-plate interpolation is
    /// compiled from the control points with rbf, and its value at each non-null, selected cell
    /// center is added to a copy of the grid, leaving the original grid untouched for the next
    /// step. CutFillBias.CalculateCutBiasJJ then takes both grids, compactionRatio and the cell
    /// size, and its output replaces the layer's grid.
    /// </summary>
    public void WarpSurface(Point[] warpControlPoints, double[] warpOffsets, SurfaceLib.HelperCode.RadialBasisFunctions rbf,
        double compactionRatio, bool ignoreSelection = true)
    {
      if (warpControlPoints.Length != warpOffsets.Length)
        throw new Exception(Translation._("There was a length mismatch with the controls points for warping"));
      var tps = new SurfaceLib.HelperCode.ThinPlate();
      tps.Compile(warpControlPoints, warpOffsets, rbf);

      var originalGrid = GridLayer.Grid;

      int columnCount = originalGrid.GetLength(0);
      int rowCount = originalGrid.GetLength(1);

      var extent = GridLayer.Envelope;
      var cellSize = GridLayer.PixelSize;
      var cellSizeHalf = cellSize / 2.0;
      var nullValue = GridLayer.NullValue;

      var warpedGrid = originalGrid.CloneGrid();

      Parallel.For(0, rowCount, row =>
      {
        for (int col = 0; col < columnCount; col++)
        {
          if (ignoreSelection || IsPointSelected(col, row))
          {
            if (originalGrid[col, row] != nullValue)
            {
              double ptX = extent.X + col * cellSize + cellSizeHalf;
              double ptY = extent.Y + extent.Height - row * cellSize - cellSizeHalf;
              warpedGrid[col, row] = originalGrid[col, row] + tps.GetValue(new Point(ptX, ptY));
            }
          }
        }
      });

      double[,] outputGrid;
      CutFillBias.CalculateCutBiasJJ(originalGrid, warpedGrid, nullValue, compactionRatio, 0.0, cellSize, 0.001,
          out outputGrid);

      GridLayer.Grid = outputGrid;
    }

    /// <summary>
    /// Copies values into the existing grid array only when the dimensions match exactly;
    /// otherwise, or for null, it does nothing. Array.Copy walks both rectangular arrays in the
    /// same storage order, so cell [c, r] lands on [c, r]. The array object stays the same and is
    /// reassigned to Grid so the saved form follows.
    /// </summary>
    public void CopyFromGrid(double[,] sourceGrid)
    {
      if (sourceGrid == null)
        return;

      double[,] targetGrid = GridLayer.Grid;
      int targetColumns = targetGrid.GetLength(0);
      int targetRows = targetGrid.GetLength(1);
      int sourceColumns = sourceGrid.GetLength(0);
      int sourceRows = sourceGrid.GetLength(1);
      if (targetColumns != sourceColumns || targetRows != sourceRows)
        return;

      // deep array copy
      Array.Copy(sourceGrid, targetGrid, targetRows * targetColumns);
      GridLayer.Grid = targetGrid;
    }

    /// <summary>
    /// Counts gridLayer1's non-null cells whose centers hit data in gridLayer2, each worth
    /// gridLayer1's cell size squared: 25 such cells of size 2 give 100. Null layers and envelopes
    /// that do not touch return 0 at once. Because the area is measured on gridLayer1's cells,
    /// swapping the arguments can change the result when the cell sizes differ.
    /// </summary>
    public static double CalculateOverlapArea(SerializableGridLayer gridLayer1, SerializableGridLayer gridLayer2)
    {
      if (gridLayer1 == null || gridLayer2 == null)
        return 0.0;

      var extent1 = gridLayer1.Envelope;
      var extent2 = gridLayer2.Envelope;
      if (extent1.X + extent1.Width < extent2.X || extent2.X + extent2.Width < extent1.X)
        return 0.0;
      if (extent1.Y + extent1.Height < extent2.Y || extent2.Y + extent2.Height < extent1.Y)
        return 0.0;

      double cellSize = gridLayer1.PixelSize;
      double cellSizeHalf = cellSize / 2.0;
      double cellArea = cellSize * cellSize;
      int columns = gridLayer1.Grid.GetLength(0);
      int rows = gridLayer1.Grid.GetLength(1);
      double nullValue = gridLayer1.NullValue;

      double area = 0.0;

      object locker = new object();

      Parallel.For(0, rows, row =>
      {
        for (var col = 0; col < columns; col++)
        {
          if (gridLayer1.Grid[col, row] != nullValue)
          {
            var after = new Point(extent1.X + col * cellSize + cellSizeHalf,
              extent1.Y + extent1.Height - row * cellSize - cellSizeHalf);
            if (GetElevation(gridLayer2, after) != null)
            {
              lock (locker)
              {
                area += cellArea;
              }
            }
          }
        }
      });

      return area;
    }

    /// <summary>
    /// Resamples the cached ElevationBitmap, which must already exist, from the UTM grid into an
    /// image whose rows and columns follow latitude and longitude, and returns its bounds. The
    /// output cell size comes from the lat/lon step between the envelope center and the point one
    /// cell up and to the right; the counts are rounded up and the step is then shrunk to fit the
    /// bounds exactly. Each output pixel takes the source pixel under its center, and pixels that
    /// fall off the source are white with zero alpha. The image is frozen before it is returned.
    /// </summary>
    public BitmapSource GetElevationBitmapLatLon(out double minLat, out double maxLat, out double minLon,
        out double maxLon)
    {
      var cellSize = new Size(GridLayer.PixelSize, GridLayer.PixelSize);
      var extent = GridLayer.Envelope;
      var utmZoneNS = $"{GridLayer.UtmZone}{GridLayer.UtmNS}";
      var image = ElevationBitmap;
      var imagePixelSize = (image.Format.BitsPerPixel + 7) / 8;
      var stride = image.PixelWidth * imagePixelSize;
      var pixelData = new byte[stride * image.PixelHeight];
      image.CopyPixels(Int32Rect.Empty, pixelData, stride, 0);

      double latCenter = 0.0, latLeft = 0.0, latRight = 0.0, latBottom = 0.0, latTop = 0.0;
      double lonCenter = 0.0, lonLeft = 0.0, lonRight = 0.0, lonBottom = 0.0, lonTop = 0.0;
      double latNextCell = 0.0;
      double lonNextCell = 0.0;
      // testBottom is the envelope's upper edge, Y + Height, which is the Y of image row 0, and
      // testTop is its lower edge, Y. Source row indexes below are measured down from testBottom.
      double testLeft = extent.X, testBottom = extent.Y + extent.Height;
      double testCenterX = extent.X + extent.Width / 2.0, testCenterY = extent.Y + extent.Height / 2.0;
      double testCenterX1 = testCenterX + cellSize.Width, testCenterY1 = testCenterY + cellSize.Height;
      double testRight = extent.X + extent.Width, testTop = extent.Y;
      CoordsConvert.IUTM2LatLon(testCenterY, testCenterX, utmZoneNS, ref latCenter, ref lonCenter);
      CoordsConvert.IUTM2LatLon(testCenterY1, testCenterX1, utmZoneNS, ref latNextCell, ref lonNextCell);
      CoordsConvert.IUTM2LatLon(testBottom, testLeft, utmZoneNS, ref latLeft, ref lonLeft);
      CoordsConvert.IUTM2LatLon(testBottom, testRight, utmZoneNS, ref latRight, ref lonRight);
      CoordsConvert.IUTM2LatLon(testTop, testRight, utmZoneNS, ref latTop, ref lonTop);
      CoordsConvert.IUTM2LatLon(testTop, testLeft, utmZoneNS, ref latBottom, ref lonBottom);
      double cellWidthLat = Math.Abs(latNextCell - latCenter);
      double cellHeightLon = Math.Abs(lonNextCell - lonCenter);

      // Latitude bounds come from the corners on the upper and lower edges, and longitude bounds
      // from the corners on the left and right edges.
      minLat = Math.Min(latTop, latBottom);
      maxLat = Math.Max(latLeft, latRight);
      minLon = Math.Min(lonLeft, lonBottom);
      maxLon = Math.Max(lonTop, lonRight);
      var rows = (int)Math.Ceiling((maxLat - minLat) / cellWidthLat);
      var columns = (int)Math.Ceiling((maxLon - minLon) / cellHeightLon);

      cellWidthLat = (maxLat - minLat) / rows;
      cellHeightLon = (maxLon - minLon) / columns;
      WriteableBitmap ret;
      {
        var outImage = new WriteableBitmap(columns, rows, 96, 96, PixelFormats.Pbgra32, null);
        var outImagePixelSize = (outImage.Format.BitsPerPixel + 7) / 8;
        var outImageStride = outImage.PixelWidth * outImagePixelSize;
        var outPixelData = new byte[outImageStride * outImage.PixelHeight];
        var fullRect = new Int32Rect(0, 0, outImage.PixelWidth, outImage.PixelHeight);

        var paramsWidth = extent.Width;
        var paramsHeight = extent.Height;
        var outPixelIndex = 0;
        for (int outRow = 0; outRow < rows; outRow++)
        {
          var latitude = maxLat - cellWidthLat * outRow - cellWidthLat / 2.0;
          for (int outColumn = 0; outColumn < columns; outColumn++)
          {
            var longitude = minLon + cellHeightLon * outColumn + cellHeightLon / 2.0;
            var utm = CoordsConvert.ConvertLlToUtm(new Point(longitude, latitude), GridLayer.UtmZone);
            // Nearest-neighbor lookup: the UTM point becomes a source pixel by its fraction of the
            // envelope, x measured from the left edge and y measured down from the upper edge.
            var x = (int)Math.Floor((image.PixelWidth * (utm.X - testLeft) / paramsWidth));
            var y = (int)Math.Floor((image.PixelHeight * (testBottom - utm.Y) / paramsHeight));
            if (x < 0 || y < 0 || x >= image.PixelWidth || y >= image.PixelHeight)
            {
              outPixelData[outPixelIndex++] = 255; // blue
              outPixelData[outPixelIndex++] = 255; // green
              outPixelData[outPixelIndex++] = 255; // red
              outPixelData[outPixelIndex++] = 0; // transparency
            }
            else
            {
              // Four bytes are read per source pixel. The first three are copied, and the fourth,
              // alpha, is scaled by Opacity, so opacity 50 turns 255 into 127.
              var inPixelIndex = y * stride + x * imagePixelSize;
              outPixelData[outPixelIndex++] = pixelData[inPixelIndex++];
              outPixelData[outPixelIndex++] = pixelData[inPixelIndex++];
              outPixelData[outPixelIndex++] = pixelData[inPixelIndex++];
              outPixelData[outPixelIndex++] = (byte)Math.Min(255, (Opacity / 100.0) * pixelData[inPixelIndex]);
            }
          }
        }

        outImage.WritePixels(fullRect, outPixelData, outImageStride, 0);
        ret = outImage;
        ret.Freeze();
      }
      return ret;
    }

    /// <summary>
    /// Writes the lat/lon image to bitmapPath and wraps it in a KML folder named after DisplayName,
    /// or Surface when that is empty. The folder holds one GroundOverlay at drawOrder, bounded by
    /// the image's latitude and longitude limits. With fullPath, the icon link is the absolute
    /// path; otherwise it is just the file name as a relative link, so the image must sit beside
    /// the KML file.
    /// </summary>
    public SharpKml.Dom.Folder GetKmlOverlay(string bitmapPath, int drawOrder, bool fullPath)
    {
      SharpKml.Dom.Folder wms = new SharpKml.Dom.Folder();
      if (!String.IsNullOrEmpty(DisplayName))
        wms.Name = DisplayName;
      else
        wms.Name = Translation._("Surface");

      double minLat;
      double maxLat;
      double minLon;
      double maxLon;

      GetElevationBitmapLatLon(out minLat, out maxLat, out minLon, out maxLon).SaveImage(bitmapPath, 0, 0, out _, out _, out _);

      SharpKml.Dom.GroundOverlay overlay = new SharpKml.Dom.GroundOverlay()
      {
        DrawOrder = drawOrder,
        Bounds = new SharpKml.Dom.LatLonBox()
        {
          East = maxLon,
          West = minLon,
          North = maxLat,
          South = minLat
        },
        Icon = new SharpKml.Dom.Icon()
        {
          Href = new System.Uri(fullPath ? bitmapPath : Path.GetFileName(bitmapPath),
              fullPath ? UriKind.Absolute : UriKind.Relative),
        }
      };

      wms.AddFeature(overlay);

      return wms;
    }

    /// <summary>
    /// Counts points without an elevation, ignoring any selection; FindBestSurface ranks surfaces
    /// by this count.
    /// </summary>
    public int CountNullLocations(IEnumerable<Point> points)
    {
      int count = 0;
      foreach (var pt in points)
      {
        var val = GetElevation(pt);
        if (val == null)
          count++;
      }
      return count;
    }

    /// <summary>
    /// Pulls each end of the segment that lacks data toward the other end, in steps of one map
    /// unit, until data is found, testing at most floor(length) steps. Returns 0 when both ends
    /// already have data and -1 when either end finds none. Otherwise bit 1 marks a moved start and
    /// bit 2 a moved end, so 3 means both moved. For a 10.7-unit line with no data at the start,
    /// the start is tried at 1, 2 and up to 10 units along.
    /// </summary>
    public int ClipLine(Point start, Point end, out Point newStart, out Point newEnd)
    {
      newStart = start;
      newEnd = end;
      var v1 = GetElevation(start);
      var v2 = GetElevation(end);
      if (v1 != null && v2 != null)
        return 0;

      var dx = end.X - start.X;
      var dy = end.Y - start.Y;
      var r = Math.Atan2(dy, dx);
      var d = 1.0;
      var cosR = d * Math.Cos(r);
      var sinR = d * Math.Sin(r);
      var dist = Math.Sqrt((dx * dx + dy * dy)) / d;
      double countD = Math.Floor(dist);
      var startMoved = false;
      var endMoved = false;
      if (v1 == null)
      {
        for (var i = 1; i <= countD; i++)
        {
          newStart.X = start.X + i * cosR;
          newStart.Y = start.Y + i * sinR;
          v1 = GetElevation(newStart);
          if (v1 != null)
          {
            startMoved = true;
            break;
          }
        }
      }
      if (v2 == null)
      {
        for (var i = 1; i <= countD; i++)
        {
          newEnd.X = end.X - i * cosR;
          newEnd.Y = end.Y - i * sinR;
          v2 = GetElevation(newEnd);
          if (v2 != null)
          {
            endMoved = true;
            break;
          }
        }
      }
      if (v1 == null || v2 == null)
        return -1;  // no visible line was found
      return (startMoved ? 1 : 0) | (endMoved ? 2 : 0);
    }

    /// <summary>
    /// Packs the grid into Base64: a 28-byte header holding the column count (4 bytes) and the
    /// minimum, range and null value (8 bytes each, as doubles), then one 32-bit code per cell, row
    /// by row. Code 0 marks null. Other cells map linearly from Stats.Minimum to Stats.Maximum onto
    /// 1 through 2^32 - 2, so the minimum stores 1 and the maximum stores 4294967294. Byte order is
    /// the machine's, as BitConverter uses it.
    /// </summary>
    public static string FormatGridString(SerializableGridLayer gridLayer)
    {
      double nullValue = gridLayer.NullValue;
      double[,] grid = gridLayer.Grid;

      int columns = grid.GetUpperBound(0) + 1;
      int rows = grid.GetUpperBound(1) + 1;

      double minimumStat = gridLayer.Stats.Minimum;
      double range = gridLayer.Stats.Maximum - minimumStat;  // we only use positive values, so infinity represents the value 1 unit smaller than minimum
      double infinity = Math.Pow(2, 32) - 3.0; // make sure cannot overflow
      byte[] dataBytes = new byte[28 + columns * rows * 4];
      int byteIndex = 0;
      byte[] temp = BitConverter.GetBytes(columns);
      Array.Copy(temp, 0, dataBytes, byteIndex, temp.Length);
      byteIndex += temp.Length;
      temp = BitConverter.GetBytes(minimumStat);
      Array.Copy(temp, 0, dataBytes, byteIndex, temp.Length);
      byteIndex += temp.Length;
      temp = BitConverter.GetBytes(range);
      Array.Copy(temp, 0, dataBytes, byteIndex, temp.Length);
      byteIndex += temp.Length;
      temp = BitConverter.GetBytes(nullValue);
      Array.Copy(temp, 0, dataBytes, byteIndex, temp.Length);
      byteIndex += temp.Length;

      // If range is zero, as in a flat grid, conv is zero, so every non-null cell stores 1 and
      // decodes to the minimum.
      double conv = range == 0.0 ? 0.0 : infinity / range;
      for (var row = 0; row < rows; row++)
      {
        for (var col = 0; col < columns; col++)
        {
          var val = grid[col, row];
          uint v;
          if (val == nullValue)
          {
            v = 0;
          }
          else
          {
            // Math.Round rounds half to even here, and the + 1 keeps code 0 free for nulls.
            v = (uint)(Math.Round((val - minimumStat) * conv) + 1.0);
          }
          temp = BitConverter.GetBytes(v);

          Array.Copy(temp, 0, dataBytes, byteIndex, 4);
          byteIndex += 4;
        }
      }

      return Convert.ToBase64String(dataBytes);
    }

    /// <summary>
    /// Reverses FormatGridString. Returns null for an empty string or for fewer than 28 bytes,
    /// reads the header, and infers the row count from the remaining bytes: 28 + 400 bytes with 10
    /// columns give 10 rows. Codes decode as (code - 1) * range / (2^32 - 3) + minimum, so a range
    /// of 50 comes back in steps of about 1.2e-8, close to the stored values but not always exact.
    /// </summary>
    public static double[,] ParseGridString(string gridString)
    {
      if (string.IsNullOrEmpty(gridString))
        return null;
      byte[] dataBytes = Convert.FromBase64String(gridString);

      if (dataBytes.Length < 28)
        return null;

      int byteIndex = 0;

      int columns = BitConverter.ToInt32(dataBytes, byteIndex);
      byteIndex += 4;

      var minimumStat = BitConverter.ToDouble(dataBytes, byteIndex);
      byteIndex += 8;

      double range = BitConverter.ToDouble(dataBytes, byteIndex);
      byteIndex += 8;

      var nullValue = BitConverter.ToDouble(dataBytes, byteIndex);
      byteIndex += 8;

      int rows = (dataBytes.Length - byteIndex) / columns / 4;

      double[,] grid = new double[columns, rows];

      double infinity = Math.Pow(2, 32) - 3.0; // make sure cannot overflow
      double conv = range / infinity;
      for (var row = 0; row < rows; row++)
      {
        for (var col = 0; col < columns; col++)
        {
          var val = BitConverter.ToUInt32(dataBytes, byteIndex);
          if (val == 0)
          {
            grid[col, row] = nullValue;
          }
          else
          {
            grid[col, row] = (val - 1.0) * conv + minimumStat;
          }
          byteIndex += 4;
        }
      }
      return grid;
    }

    /// <summary>
    /// Dispatches on the export mode: the three coordinate modes give point lists, Grid and
    /// NormalizedGrid give row tables, and any other mode gives null.
    /// </summary>
    public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode,
        ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
    {
      switch (csvExportMode)
      {
        case CsvExportMode.Utm:
        case CsvExportMode.LatLon:
        case CsvExportMode.NamedCoordinateSystem:
          return GetCsvOfGridPointsAsListString(csvExportMode, pi, delimiter, includeHeaders, useCultureInvariantNumbers);
        case CsvExportMode.Grid:
          return GetCsvAsGridString(delimiter);
        case CsvExportMode.NormalizedGrid:
          return GetCsvAsNormalizedGridString(delimiter);
        default:
          return null;
      }
    }

    /// <summary>
    /// Yields the envelope's X, Y, width and height on four lines, then one line per grid row from
    /// the top. Values are converted to chosen length units, and null cells are left empty between
    /// delimiters. Numbers use the current culture. Nothing is yielded without a grid, and as an
    /// iterator it reads the grid only while being enumerated.
    /// </summary>
    public IEnumerable<string> GetCsvAsGridString(char delimiter)
    {
      if (GridLayer == null) yield break;
      double[,] grid = GridLayer.Grid;
      if (grid == null) yield break;
      double nullValue = GridLayer.NullValue;
      var envelope = GridLayer.Envelope;

      yield return envelope.X.ToString();
      yield return envelope.Y.ToString();
      yield return envelope.Width.ToString();
      yield return envelope.Height.ToString();

      int columns = grid.GetUpperBound(0) + 1;
      int rows = grid.GetUpperBound(1) + 1;
      for (int row = 0; row < rows; row++)
      {
        string currLine = string.Empty;
        for (int col = 0; col < columns; col++)
        {
          if (col > 0)
            currLine += delimiter;
          var val = grid[col, row];
          if (val != nullValue)
            currLine += Units.Meters2ChosenLengthUnits(val).ToString();
        }
        yield return currLine;
      }
    }

    /// <summary>
    /// Same layout, but each value is scaled to 0..1 by the grid statistics with four decimals:
    /// with a minimum of 100 and a maximum of 150, a cell of 125 gives 0.5000. Null cells print as
    /// 0, the same as the minimum.
    /// </summary>
    public IEnumerable<string> GetCsvAsNormalizedGridString(char delimiter)
    {
      if (GridLayer == null) yield break;
      double[,] grid = GridLayer.Grid;
      if (grid == null) yield break;
      double nullValue = GridLayer.NullValue;
      var min = GridLayer.Stats.Minimum;
      var max = GridLayer.Stats.Maximum;
      double range = max - min;
      var envelope = GridLayer.Envelope;

      yield return envelope.X.ToString();
      yield return envelope.Y.ToString();
      yield return envelope.Width.ToString();
      yield return envelope.Height.ToString();

      int columns = grid.GetUpperBound(0) + 1;
      int rows = grid.GetUpperBound(1) + 1;
      for (int row = 0; row < rows; row++)
      {
        string currLine = string.Empty;
        for (int col = 0; col < columns; col++)
        {
          if (col > 0)
            currLine += delimiter;
          var val = grid[col, row];
          if (val == nullValue)
            currLine += 0.ToString();
          else
            currLine += ((val - min) / range).ToString("F4");
        }
        yield return currLine;
      }
    }

    /// <summary>
    /// Writes one line per non-null cell center, after an optional quoted header naming the columns
    /// for the mode. X and Y are rounded to eight places and the elevation, in chosen length units,
    /// to four, all formatted with the invariant culture. Nothing at all, header included, is
    /// yielded when there are no points.
    /// </summary>
    public IEnumerable<string> GetCsvOfGridPointsAsListString(CsvExportMode csvExportMode,
        ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
    {
      var data = GridPointsToPoints3D(csvExportMode, pi);
      if (data == null || !data.Any()) yield break;

      if (includeHeaders)
      {
        if (csvExportMode == CsvExportMode.LatLon)
          yield return $"\"Longitude\"{delimiter}\"Latitude\"{delimiter}\"{DisplayName} ({Units.CurrentLengthUnitAbbreviation()})\"";
        else if (csvExportMode == CsvExportMode.Utm)
          yield return $"\"UTMX(m)\"{delimiter}\"UTMY(m)\"{delimiter}\"{DisplayName} ({Units.CurrentLengthUnitAbbreviation()})\"";
        else
          yield return $"\"Easting\"{delimiter}\"Northing\"{delimiter}\"{DisplayName} ({Units.CurrentLengthUnitAbbreviation()})\"";
      }

      if (useCultureInvariantNumbers)
      {
        foreach (var pt in data)
        {
          yield return $"{Math.Round(pt.X, 8, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}"
          + $"{delimiter}{Math.Round(pt.Y, 8, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}"
          + $"{delimiter}{Math.Round(Units.Meters2ChosenLengthUnits(pt.Z), 4, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}";
        }
      }
      else
      {
        foreach (var pt in data)
        {
          yield return $"{Math.Round(pt.X, 8, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}"
          + $"{delimiter}{Math.Round(pt.Y, 8, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}"
          + $"{delimiter}{Math.Round(Units.Meters2ChosenLengthUnits(pt.Z), 4, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}";
        }
      }
    }

    /// <summary>
    /// Yields each non-null cell center with its raw elevation, row by row, either in UTM,
    /// converted to lat/lon, or reprojected from the grid's UTM zone into pi for the named-system
    /// mode. The method is lazy, so each enumeration repeats the conversions.
    /// </summary>
    public IEnumerable<Point3D> GridPointsToPoints3D(CsvExportMode csvExportMode, ProjectionInfo pi)
    {
      if (GridLayer == null) yield break;
      double[,] grid = GridLayer.Grid;
      if (grid == null) yield break;
      double nullValue = GridLayer.NullValue;
      var envelope = GridLayer.Envelope;

      int columns = grid.GetUpperBound(0) + 1;
      int rows = grid.GetUpperBound(1) + 1;

      ProjectionInfo piUtm = null;
      if (csvExportMode == CsvExportMode.NamedCoordinateSystem)
        piUtm = GetUTMProjectionInfo(GridLayer.UtmZone, GridLayer.UtmNS);

      for (int row = 0; row < rows; row++)
      {
        for (int col = 0; col < columns; col++)
        {
          var val = grid[col, row];
          if (val != nullValue)
          {
            var pt = grid.GridPoint2UTM(envelope, col, row);
            if (csvExportMode == CsvExportMode.LatLon)
            {
              var pt1 = CoordsConvert.ConvertUtmToLl(pt, $"{GridLayer.UtmZone}{GridLayer.UtmNS}");
              yield return new Point3D(pt1.X, pt1.Y, val);
            }
            else if (csvExportMode == CsvExportMode.Utm)
            {
              yield return new Point3D(pt.X, pt.Y, val);
            }
            else
            {
              var reverseMatch = DotSpatialReprojectHelpers.Reproject(new XYZPoint(pt.X, pt.Y, val), piUtm, pi);
              yield return new Point3D(reverseMatch.X, reverseMatch.Y, reverseMatch.Z);
            }
          }
        }
      }
    }

    /// <summary>
    /// Reprojects every non-null cell center, elevation included, from the grid's UTM zone into
    /// piTo.
    /// </summary>
    public IEnumerable<Point3D> GridPointsToPoints3D(ProjectionInfo piTo)
    {
      if (GridLayer == null) yield break;
      double[,] grid = GridLayer.Grid;
      if (grid == null) yield break;
      double nullValue = GridLayer.NullValue;
      var envelope = GridLayer.Envelope;

      int columns = grid.GetUpperBound(0) + 1;
      int rows = grid.GetUpperBound(1) + 1;

      var piUtm = GetUTMProjectionInfo(GridLayer.UtmZone, GridLayer.UtmNS);
      for (int row = 0; row < rows; row++)
      {
        for (int col = 0; col < columns; col++)
        {
          var val = grid[col, row];
          if (val != nullValue)
          {
            var pt = grid.GridPoint2UTM(envelope, col, row);
            var reverseMatch = DotSpatialReprojectHelpers.Reproject(new XYZPoint(pt.X, pt.Y, val), piUtm, piTo);
            yield return new Point3D(reverseMatch.X, reverseMatch.Y, reverseMatch.Z);
          }
        }
      }
    }

    /// <summary>
    /// Scales a raster whose units are FEET, matched without regard to case, by FEET_TO_METERS, so
    /// 100 ft becomes 30.48 m, and then sets its DataUnits to Unknown. Any other unit leaves the
    /// raster untouched. A units argument overrides the raster's own DataUnits.
    /// </summary>
    public static void ConvertToMeters(RasterStore raster, string units = null)
    {
      if (units == null)
        units = (raster.DataUnits ?? string.Empty).ToUpperInvariant();
      var multiplier = 1.0;
      if (units.ToUpperInvariant() == "FEET")
        multiplier = FEET_TO_METERS;
      if (multiplier != 1.0)
      {
        var grid = raster.GetGrid().MultiplyGridByValue(raster.NullValue, multiplier);
        raster.DataUnits = "Unknown";
        raster.SetGrid(grid);
      }
    }

    /// <summary>
    /// Applies the single-pass smoother iterations times, each pass reading the previous result.
    /// Zero or negative iterations return the input array itself.
    /// </summary>
    public static double[,] Smooth(double[,] grid, double nullValue, int iterations)
    {
      if (iterations <= 0)
        return grid;

      for (int i = 0; i < iterations; i++)
        grid = Smooth(grid, nullValue, new CancellationToken());
      return grid;
    }

    /// <summary>
    /// Runs one pass of a weighted 3x3 average into a new grid. Only non-null neighbors inside the
    /// grid count, and the weights are renormalized over them, so a full interior window divides by
    /// 209, the kernel total, while edge cells use the neighbors they have. Null cells stay null.
    /// Grids with fewer than 3 columns or rows come back unchanged, as the same array. Cancellation
    /// is checked at every cell.
    /// </summary>
    public static double[,] Smooth(double[,] grid, double nullValue, CancellationToken cancellationToken = new CancellationToken())
    {
      int cols = grid.GetUpperBound(0) + 1;
      int rows = grid.GetUpperBound(1) + 1;

      if (cols < 3 || rows < 3)
        return grid;

      double[,] result = GridHelpers.InitializeGridWithValue(cols, rows, nullValue);

      Parallel.For(0, rows, row =>
      {
        for (int col = 0; col < cols; col++)
        {
          cancellationToken.ThrowIfCancellationRequested();
          double v = grid[col, row];
          if (v != nullValue)
          {
            double weight;
            double sum = 0.0;
            double weightSum = 0.0;
            bool someHits = false;
            for (int rowOffset = -1; rowOffset <= 1; rowOffset++)
            {
              for (int colOffset = -1; colOffset <= 1; colOffset++)
              {
                var testCol = col + colOffset;
                var testRow = row + rowOffset;
                if (testCol >= 0 && testCol < cols && testRow >= 0 && testRow < rows)
                {
                  v = grid[testCol, testRow];
                  if (v != nullValue)
                  {
                    someHits = true;
                    weight = SMOOTHING_KERNEL3[colOffset + 1, rowOffset + 1];
                    sum += v * weight;
                    weightSum += weight;
                  }
                }
              }
            }
            if (someHits)
              result[col, row] = sum / weightSum;
            else
              result[col, row] = nullValue;
          }
        }
      });

      return result;
    }


    /// <summary>
    /// Gets the slope grid for the supplied grid.
    /// </summary>
    /// <param name="grid">The input 2D grid for slope calculations</param>
    /// <param name="nullValue">The input grid's null value</param>
    /// <param name="maxSlopeDirections">An optional grid to hold the output orientation.  Normally should be set to NULL</param>
    /// <param name="cellSize">The center-to-center cell size for the grid in x and y dimensions</param>
    /// <param name="minSlope">The minimum slope to include in the output grid.  Clip mode determines how this is either external or internal range</param>
    /// <param name="maxSlope">The maximum slope to include in the output grid.  Clip mode determines how this is either external or internal range</param>
    /// <param name="rangeClipMode">Enum to set the way that the minSlope and maxSlope ranges are applied.</param>
    /// <param name="outputVectorLength">Set this to true to get a 200 unit as the maximum slope vector is ouput which means that a maximum slope of 50% is represented</param>
    /// <param name="outputUphillAngles">Set this to true to have a maximum slope orientation grid calculated from the uphill to downhill</param>
    /// <param name="outputGeographicAngles">Set this to true to get orientation angles that are from north and exported in the geographic convention.</param>
    public static double[,] GetSlopeGrid(double[,] grid, double nullValue, double[,] maxSlopeDirections, double cellSize, double minSlope = double.MinValue, double maxSlope = double.MaxValue, RangeClipMode rangeClipMode = RangeClipMode.NoClip, bool outputVectorLength = false, bool outputUphillAngles = false, bool outputGeographicAngles = false)
    {
      // Scales the unit slope grid by 1 / cellSize and then applies the clip mode: ClipInternal
      // nulls values inside minSlope..maxSlope, ClipExternal nulls values outside it, and NoClip
      // keeps everything. With outputVectorLength, the differences span two cells and are
      // multiplied by 50, so the result is a percentage: heights rising 1 per 2-unit cell give
      // differences of 2, and 50 * 2 / 2 = 50%.
      double[,] result = GetUnitSlopeGridInRadians(grid, nullValue, maxSlopeDirections, outputVectorLength, outputUphillAngles, outputGeographicAngles);
      int cols = grid.GetUpperBound(0) + 1;
      int rows = grid.GetUpperBound(1) + 1;

      double inverseCellSize = 1.0 / cellSize;
      for (int row = 0; row < rows; row++)
      {
        for (int col = 0; col < cols; col++)
        {
          if (result[col, row] != nullValue)
          {
            var sv = result[col, row] * inverseCellSize;  // convert into percent for human readable numbers
            switch (rangeClipMode)
            {
              case RangeClipMode.ClipInternal:
                if (sv >= minSlope && sv <= maxSlope)
                  result[col, row] = nullValue; // null out the value if in the kull range
                else result[col, row] = sv;
                break;
              case RangeClipMode.ClipExternal:
                if (sv < minSlope || sv > maxSlope)
                  result[col, row] = nullValue; // null out the value if outside the non-eulll range
                else result[col, row] = sv;  // otherwise take the value
                break;
              case RangeClipMode.NoClip:
              default:
                result[col, row] = sv;  // no clipping.  take the value
                break;
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Estimates the gradient at each non-null cell from its 3x3 window, weighting the three rows
    /// 1, 2, 1 for x and the three columns 1, 2, 1 for y, and divides by the total weight used. A
    /// missing corner is replaced by the middle cell of its row (for x) or column (for y), and a
    /// pair still missing an end is left out. dzdy runs from the row above to the row below, so it
    /// grows southward. Each parallel row keeps its own window buffer.
    /// </summary>
    public static double[,] GetUnitSlopeGridInRadians(double[,] grid, double nullValue, double[,] maxSlopeDirections, bool outputVectorLength = false, bool outputUphillAngles = false, bool outputGeographicAngles = false)
    {
      int columnCount = grid.GetUpperBound(0) + 1;
      int rowCount = grid.GetUpperBound(1) + 1;
      double[,] ret = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);

      Parallel.For(0, rowCount, row =>
      {
        double dzdx = 0.0;
        double dzdy = 0.0;
        int nx, ny;
        double?[,] values = new double?[3, 3];
        for (int col = 0; col < columnCount; col++)
        {
          if (grid[col, row] == nullValue)
            continue;
          for (int rowOffset = -1; rowOffset <= 1; rowOffset++)
          {
            for (int colOffset = -1; colOffset <= 1; colOffset++)
            {
              var testCol = col + colOffset;
              var testRow = row + rowOffset;
              if (testCol >= 0 && testCol < columnCount && testRow >= 0 && testRow < rowCount)
              {
                double v = grid[testCol, testRow];
                values[(colOffset + 1), (rowOffset + 1)] = (v != nullValue) ? v : (double?)null;
              }
              else
                values[(colOffset + 1), (rowOffset + 1)] = null;
            }
          }
          dzdx = 0.0;
          nx = 0;
          var first = values[0, 0] != null ? values[0, 0] : (values[1, 0] != null ? values[1, 0] : null);
          var third = values[2, 0] != null ? values[2, 0] : (values[1, 0] != null ? values[1, 0] : null);
          if (first != null && third != null)
          {
            dzdx += (double)(third - first);
            nx++;
          }
          first = values[0, 1] != null ? values[0, 1] : (values[1, 1] != null ? values[1, 1] : null);
          third = values[2, 1] != null ? values[2, 1] : (values[1, 1] != null ? values[1, 1] : null);
          if (first != null && third != null)
          {
            dzdx += (double)(2 * (third - first));
            nx += 2;
          }
          first = values[0, 2] != null ? values[0, 2] : (values[1, 2] != null ? values[1, 2] : null);
          third = values[2, 2] != null ? values[2, 2] : (values[1, 2] != null ? values[1, 2] : null);
          if (first != null && third != null)
          {
            dzdx += (double)(third - first);
            nx++;
          }
          dzdx = dzdx / nx;

          dzdy = 0;
          ny = 0;
          first = values[0, 0] != null ? values[0, 0] : (values[0, 1] != null ? values[0, 1] : null);
          third = values[0, 2] != null ? values[0, 2] : (values[0, 1] != null ? values[0, 1] : null);
          if (first != null && third != null)
          {
            dzdy += (double)(third - first);
            ny++;
          }
          first = values[1, 0] != null ? values[1, 0] : (values[1, 1] != null ? values[1, 1] : null);
          third = values[1, 2] != null ? values[1, 2] : (values[1, 1] != null ? values[1, 1] : null);
          if (first != null && third != null)
          {
            dzdy += (double)(2 * (third - first));
            ny += 2;
          }
          first = values[2, 0] != null ? values[2, 0] : (values[2, 1] != null ? values[2, 1] : null);
          third = values[2, 2] != null ? values[2, 2] : (values[2, 1] != null ? values[2, 1] : null);
          if (first != null && third != null)
          {

            dzdy += (double)(third - first);
            ny++;
          }
          dzdy = dzdy / ny;

          var aspectLength = Math.Sqrt(dzdx * dzdx + dzdy * dzdy);
          // returns the slope in % (no limit)            output vector length 1/2 the length
          if (outputVectorLength)
            ret[col, row] = 50.0 * aspectLength;
          else
            ret[col, row] = Math.Atan(aspectLength);  // use the radians for this code.  get back degrees for other utilities.
          // By default, directions are degrees from east turning toward south, in 0..360, pointing
          // downhill unless outputUphillAngles is set. Geographic mode flips dzdy to point north,
          // then converts to a bearing clockwise from north in -180..180. For ground rising
          // eastward, geographic mode gives 90 uphill and -90 downhill; the default gives 0 uphill
          // and 180 downhill.
          if (maxSlopeDirections != null)
          {
            double trueDegree;
            if (outputGeographicAngles)
            {
              trueDegree = UnitConversions.Rad2Deg(Math.Atan2(-dzdy, dzdx));
              if (!outputUphillAngles)
                trueDegree += 180.0;
              trueDegree = 90.0 - trueDegree;
              if (trueDegree < -180.0)
                trueDegree += 360.0;
              if (trueDegree > 180.0)
                trueDegree -= 360.0;
            }
            else
            {
              trueDegree = UnitConversions.Rad2Deg(Math.Atan2(dzdy, dzdx));
              if (!outputUphillAngles)
                trueDegree += 180.0;
              if (trueDegree < 0.0)
                trueDegree += 360.0;
            }
            maxSlopeDirections[col, row] = trueDegree;
          }
        }
      });
      return ret;
    }

    /// <summary>
    /// Runs the slope routine only for its direction output. Cells that are null in the input keep
    /// the null value in the returned grid.
    /// </summary>
    public static double[,] GetMaxSlopeDirectionsGrid(double[,] grid, double nullValue, bool outputUphillAngles = false, bool outputGeographicAngles = false)
    {
      int columnCount = grid.GetUpperBound(0) + 1;
      int rowCount = grid.GetUpperBound(1) + 1;
      double[,] directionGrid = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);
      GetUnitSlopeGridInRadians(grid, nullValue, directionGrid, true, outputUphillAngles, outputGeographicAngles);
      return directionGrid;
    }

    /// <summary>
    /// Among active original surfaces, returns the one with the fewest points lacking data, with
    /// earlier layers winning ties. When there is none, it returns null and leaves minNullLocations
    /// at int.MaxValue.
    /// </summary>
    public static ElevationLayerVariables FindBestSurface(IEnumerable<Point> points, LayerVariablesCollection layers, out int minNullLocations)
    {
      minNullLocations = int.MaxValue;
      ElevationLayerVariables bestLayer = null;
      foreach (var layer in layers)
      {
        var elevationLayer = layer as ElevationLayerVariables;
        if (elevationLayer != null && elevationLayer.IsActive && elevationLayer.SurfaceType == SurfaceType.OriginalSurface)
        {
          var count = elevationLayer.CountNullLocations(points);
          if (count < minNullLocations)
          {
            minNullLocations = count;
            bestLayer = elevationLayer;
          }
        }
      }
      return bestLayer;
    }

    /// <summary>
    /// Returns a clone of rasterStore1 whose grid is the cell-by-cell difference with rasterStore2,
    /// cut to rasterStore1's envelope, null where either value is null, and colored with the
    /// selected continuous table. For v1 = 10 and v2 = 12, the result is 2 when
    /// calculateAbovePlaneAsPositive is set and -2 otherwise.
    /// </summary>
    public static RasterStore CreateErrorFromPlaneMap(RasterStore rasterStore1, RasterStore rasterStore2, bool calculateAbovePlaneAsPositive, string rasterName)
    {
      var ret = rasterStore1.Clone<RasterStore>();
      ret.RasterName = rasterName;
      var subGrid1 = rasterStore1.GetGrid();
      var subGrid2 = rasterStore2.GetGridSubset(rasterStore1.Envelope);
      var diffGrid = new double[subGrid1.GetLength(0), subGrid2.GetLength(1)];
      var nullValue = rasterStore1.NullValue;
      int columns = subGrid1.GetLength(0);
      subGrid1.GetLength(1);
      Parallel.For(0, columns, x =>
      {
        for (int y = 0; y < subGrid1.GetLength(1); y++)
        {
          double v1 = subGrid1[x, y];
          double v2 = subGrid2[x, y];
          if (v1 != nullValue && v2 != nullValue)
          {
            if (calculateAbovePlaneAsPositive)
              diffGrid[x, y] = v2 - v1;  // positive above plane.
            else
              diffGrid[x, y] = v1 - v2;  // positive below plane.
          }
          else
            diffGrid[x, y] = nullValue;
        }
      });
      ret.SetGrid(diffGrid);
      ret.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
      ret.NullValue = rasterStore1.NullValue;
      return ret;
    }

    /// <summary>
    /// Multiplies the non-null cells in place, e.g. by FEET_TO_METERS. It then drops the cached
    /// bitmap, resets the color range to its not-set sentinels so the next render rescales to the
    /// new values, and empties the thumbview cache.
    /// </summary>
    public void ScaleElevations(double scale)
    {
      var grid = GridLayer.Grid;
      var nullValue = GridLayer.NullValue;

      int columns = grid.GetLength(0);
      int rows = grid.GetLength(1);
      Parallel.For(0, columns, x =>
      {
        for (int y = 0; y < rows; y++)
        {
          var val = grid[x, y];
          if (val != nullValue)
            grid[x, y] = val * scale;
        }
      });
      GridLayer.Grid = grid;
      _elevationBitmap = null;
      BitmapAltitudeRangeMin = double.MaxValue;
      BitmapAltitudeRangeMax = double.MinValue;

      ClearThumbviewCache();
    }

    /// <summary>
    /// Only units, names, surface type and a serialized copy of the grid are carried over;
    /// selection, opacity, color tables and the ARGB flag take a new instance's defaults. GridLayer
    /// is assigned before SurfaceType, through the setters.
    /// </summary>
    public ElevationLayerVariables Clone()
    {
      return new ElevationLayerVariables
      {
        DataUnits = DataUnits,
        DisplayName = DisplayName,
        Name = Name,
        GridLayer = SerializableGridLayerHelpers.Clone(GridLayer, null),  // serializable clone function, not in the box copy function
        SurfaceType = SurfaceType
      };
    }

    #region IDisposable Support
    /// <summary>
    /// Runs once; later calls do nothing. Releasing the grid through the GridLayer setter also
    /// clears the bitmap and hull caches and raises a change notification, and the thumbview is
    /// dropped together with its cache.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          GridLayer = null;
          ClearThumbviewCache();
          Thumbview = null;
        }

        disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion

    #region Private Fields and Properties

    /// <summary>
    /// Key under which Selection stores its BitArray in Attachments; any code reading the selection
    /// directly from Attachments must use the same key.
    /// </summary>
    public static string SELECTION_ATTACHMENT_KEY = "selection";

    /// <summary>
    /// Symmetric 5x5 integer weights that sum to 273, with 41 at the center.
    /// </summary>
    public static double[,] SMOOTHING_KERNEL5 = new double[,]
    {
      { 1, 4, 7, 4, 1 },
      { 4, 16, 26, 16, 4 },
      { 7, 26, 41, 26, 7 },
      { 4, 16, 26, 16, 4 },
      { 1, 4, 7, 4, 1 }
    };

    /// <summary>
    /// The 3x3 weights Smooth uses, summing to 209. The kernel is symmetric, so the [column, row]
    /// indexing order makes no difference.
    /// </summary>
    public static double[,] SMOOTHING_KERNEL3 = new double[,]
    {
      { 16, 26, 16 },
      { 26, 41, 26 },
      { 16, 26, 16 }
    };

    private bool disposedValue = false; // To detect redundant calls

    /// <summary>
    /// Holds the grid together with its envelope, null value, cell size and UTM zone. Only the
    /// constructors assign it directly; everywhere else it is assigned through GridLayer.
    /// </summary>
    private SerializableGridLayer _gridLayer;

    private string _mapperId;

    private string _dataUnits;

    private bool _sourceColorIsARGBByte;

    /// <summary>
    /// New layers, including clones before their SurfaceType is set and layers made by
    /// ClipToBoundary, start as OriginalSurface.
    /// </summary>
    private SurfaceType _surfaceType = SurfaceType.OriginalSurface;

    /// <summary>
    /// Cache for GridNonNullConvexHull; null means not yet computed.
    /// </summary>
    private List<Point> _gridNonNullConvexHull = null;
    #endregion
  }
}
