/*
 * Builds and shows a print preview for a grade-design map: a fixed document with one map page,
 * followed by one statistics page per boundary, region or region part when statistics are enabled.
 * The constructor reads printer page size and margins into the shared PrintSettings, with retries
 * on print-queue errors, and builds the first document. The legend depends on the settings: either
 * a discrete elevation color table or a continuous color-bar image. Changes to the statistics and
 * legend settings rebuild the whole document and hand it to the viewer again. Pages come from XAML
 * templates loaded at run time, and the map and logo image inside them are found by walking the
 * visual tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using Mapper;
using MapLib;
using NGettext.Wpf;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for MapPrintWindow.xaml
    /// </summary>
    public partial class MapPrintWindow : Window
    {
        /// <summary>
        /// Shared state between this window, the viewer and the page templates; the map template
        /// receives it as its DataContext, and several of its properties trigger a full rebuild
        /// through onPrintSettingsChanged.
        /// </summary>
        public MapPrintSettings PrintSettings { get; } = new MapPrintSettings();

        /// <summary>
        /// Owning control; supplies project and global variables, the live mapper view, and the
        /// methods that put layers onto the print maps.
        /// </summary>
        private readonly ctrlGradeDesign _parent;
        /// <summary>
        /// Current preview document; stays null until the constructor's CreateDocument call, which
        /// onPrintSettingsChanged relies on to ignore early events.
        /// </summary>
        private FixedDocument _document;
        private readonly string _mapTemplatePath;
        private readonly string _statsTemplatePath;
        /// <summary>
        /// Last page size read from the printer; used as the fallback in CreateDocument when a
        /// fresh query keeps failing with PrintQueueException.
        /// </summary>
        private Size _cachedPageSize;
        
        /// <summary>
        /// Fill used for the highlighted boundary part on every statistics page map.
        /// </summary>
        public static Brush STATS_POLYGON_FILL = Brushes.LightGray;
        
        /// <summary>
        /// Delay and attempt count passed to every RetryOn call against the printer.
        /// </summary>
        private const int RETRY_MILLIS = 100;

        private const uint MAX_ATTEMPTS = 3;

        /// <summary>
        /// Each printer-dependent assignment is wrapped in its own action so a transient
        /// PrintQueueException is retried for that step alone, without repeating the steps that
        /// already succeeded.
        /// </summary>
        public MapPrintWindow(ctrlGradeDesign parent, string mapTemplatePath, string statsTemplatePath)
        {
            _parent = parent;
            _mapTemplatePath = mapTemplatePath;
            _statsTemplatePath = statsTemplatePath;

            try
            {
                Action setPageWidth = () => PrintSettings.PageWidth = CustomDocumentViewer.PageSize.Width;
                Action setPageHeight = () => PrintSettings.PageHeight = CustomDocumentViewer.PageSize.Height;
                Action setMargin = () => PrintSettings.Margin = CustomDocumentViewer.AdjustMargins(new Thickness(15, 15, 15, 15));
                Action setMapExtent = () => PrintSettings.MapExtentMode = MapExtentMode.FullExtent;
                // Stores the parent's current real-world view so the print map can offer the
                // on-screen extent as well as the full extent.
                Action setMapViewExtent = () => PrintSettings.SourceViewExtent = parent.mapper.ViewCoordinatesReal;
                Action setCachedPageSize = () => _cachedPageSize = CustomDocumentViewer.PageSize;

                setPageWidth.RetryOn<PrintQueueException>(RETRY_MILLIS, MAX_ATTEMPTS);
                setPageHeight.RetryOn<PrintQueueException>(RETRY_MILLIS, MAX_ATTEMPTS);
                setMargin.RetryOn<PrintQueueException>(RETRY_MILLIS, MAX_ATTEMPTS);
                setMapExtent.RetryOn<PrintQueueException>(RETRY_MILLIS, MAX_ATTEMPTS);
                setMapViewExtent.RetryOn<PrintQueueException>(RETRY_MILLIS, MAX_ATTEMPTS);
                setCachedPageSize.RetryOn<PrintQueueException>(RETRY_MILLIS, MAX_ATTEMPTS);
            }
            catch (PrintQueueException)
            {
                MessageBoxHelper.Show($"There was a problem getting information about your printer." +
                                      $" Try updating it's driver and checking it's settings. Sometimes " +
                                      $"the issue resolves itself, so just retry.");
                // Leaves the constructor before InitializeComponent, so the window has no content
                // and no document.
                return;
            }
            catch (NullReferenceException ex)
            {
                // On this path the constructor keeps going with whatever settings were already
                // assigned.
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show($"There was a problem getting the printer driver details." +
                                      $" Try updating it's driver and checking it's settings. Sometimes " +
                                      $"the issue resolves itself, so just retry.\nError: \"{ex.Message}\"");
            }
            
            InitializeComponent();

            // Subscribed before PrintVariables is assigned, so the next two assignments can raise
            // change events; they are ignored because _document is still null at that point.
            PrintSettings.PropertyChanged += onPrintSettingsChanged;
            
            // Project-level print variables come first and global ones serve as the logo fallback;
            // each is replaced by an empty instance when missing so later reads need no null
            // checks.
            PrintSettings.PrintVariables =  parent.ProjVars.PrintVariables ?? new PrintVariables();
            PrintSettings.PrintVariablesGlobal = parent.GlobalSettings.PrintVariables ?? new PrintVariables();

            // Passing the cached size keeps this first build from querying the printer a second
            // time.
            _document = CreateDocument(_cachedPageSize);
            
            Loaded += onLoaded;
            Unloaded += onUnloaded;
        }

        /// <summary>
        /// Registered on Unloaded but has no body.
        /// </summary>
        private void onUnloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// PrintSettings is given to the viewer before the document so the viewer has the settings
        /// when it lays out and adjusts the map pages.
        /// </summary>
        private void onLoaded(object sender, RoutedEventArgs args)
        {
            DocumentViewer.PrintSettings = PrintSettings;
            DocumentViewer.Document = _document;
            DocumentViewer.FitToMaxPagesAcross(2); 
            DocumentViewer.AdjustMapExtent(_document);

            // The global logo is tried only when the project logo is blank, missing on disk or
            // fails to load; if both fail, setLogo(null) loads the bundled default logo.
            bool logoSelected = tryLoadLogo(PrintSettings.PrintVariables.LogoFilename) || tryLoadLogo(PrintSettings.PrintVariablesGlobal.LogoFilename);
            if(!logoSelected)
                setLogo(null);
        }

        private bool tryLoadLogo(string path)
        {
            // Short-circuits, so setLogo runs only for a non-blank path to an existing file; the
            // result is true only when the image loaded.
            return !String.IsNullOrWhiteSpace(path) && File.Exists(path) && setLogo(path);
        }

        public Stream AnnotationStream { get; set; }
        /// <summary>
        /// Creates or opens annotations.xml relative to the working directory and turns on
        /// annotations for the viewer, but only when no annotation service is attached yet.
        /// </summary>
        private void initAnnotations()
        {
            var annotationService = AnnotationService.GetService(DocumentViewer);

            if (annotationService == null)
            {
                AnnotationStream = new FileStream("annotations.xml", FileMode.OpenOrCreate);
                var service = new AnnotationService(DocumentViewer);
                AnnotationStore store = new XmlStreamStore(AnnotationStream);
                service.Enable(store);
            }
        }

        /// <summary>
        /// Flushes pending annotations before disabling the service and then closes the stream
        /// opened in initAnnotations, in that order.
        /// </summary>
        private void cleanupAnnotations()
        {
            var annotationService = AnnotationService.GetService(DocumentViewer);

            if (annotationService != null && annotationService.IsEnabled)
            {
                annotationService.Store.Flush();
                annotationService.Disable();
                AnnotationStream.Close();
            }
        }

        /// <summary>
        /// Builds the legend data into PrintSettings.PrintVariables first, because the map template
        /// binds to it when its page is created. It then adds the map page, sets the page size,
        /// adds the layers, and finally adds the statistics pages. An explicit pageSize skips the
        /// printer query.
        /// </summary>
        public FixedDocument CreateDocument(Size? pageSize = null)
        {
            var document = new FixedDocument();

            //Add Discrete Color Map
            List<DiscreteColorTableEntry> discreteColorTable = null;
            // Cleared on every build so ranges from an earlier discrete-color build never carry
            // over.
            PrintSettings.PrintVariables.ElevationRanges = new List<ElevationRangeIndex>();

            PrintSettings.PrintVariables.ShowColorRangeIndex = PrintSettings.ShowColorRangeIndex;
            PrintSettings.PrintVariables.UseDiscreteColor = PrintSettings.UseDiscreteColor;

            // Cut/fill maps cannot use discrete colors; the flag is turned off, which also raises
            // a PrintSettings change event.
            if (isFirstSurfaceCutFill() && PrintSettings.UseDiscreteColor)
            {
                MessageBoxHelper.Show(Translation._("We do not support discrete colors with cut/fill maps yet. If you really want this, let us know by sending us some feedback."), Translation._("Alert"), null);
                PrintSettings.UseDiscreteColor = false;
            }
        
            if(PrintSettings.UseDiscreteColor)
            {
                // The elevation span is split into 10 equal bands, and each band takes its color
                // from the continuous table at an evenly spaced index.
                var numDiscreteEntries = 10;
                //Get only active continuous color table
                var selectedContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
                
                discreteColorTable = new List<DiscreteColorTableEntry>();
                int i = 0;
                // getElevationIndex returns bands from highest to lowest, so i = 0 is the top
                // band; if no active layers exist, the list is empty and the discrete table stays
                // empty.
                foreach(var elevationRange in getElevationIndex(numDiscreteEntries))
                {
                    var min = elevationRange.Item1;
                    var max = elevationRange.Item2;

                    //Get Color from Index
                    int colorIndex = 255 - (254 * i)/(numDiscreteEntries - 1);

                    var red = selectedContinuousColorTable.ColorTableRed[colorIndex];
                    var green = selectedContinuousColorTable.ColorTableGreen[colorIndex];
                    var blue = selectedContinuousColorTable.ColorTableBlue[colorIndex];
                    var opacity = 255;

                    var colorIndexRange = new ElevationRangeIndex(min, max, red, green, blue);

                    //Add to Print Variables Settings
                    PrintSettings.PrintVariables.ElevationRanges.Add(colorIndexRange);

                    //Create Discrete Color Table
                    discreteColorTable.Add(new DiscreteColorTableEntry
                    {
                        Minimum = min,
                        Maximum = max, 
                        Red = red, 
                        Green = green, 
                        Blue = blue, 
                        Opacity = opacity
                    });            
                    i++;
                }
            }

            //Create Color Bar Image
            else if (PrintSettings.ShowColorRangeIndex)
            {
                double minElevation = double.MaxValue;
                double maxElevation = double.MinValue;

                (minElevation, maxElevation) = getMinMaxElevation();

                // A 1 x 255 grid holding the values 0 to 254 serves as the source of a vertical
                // color-bar image.
                int[,] zValueArray = new int[1, 255];

                for (int i = 0; i < 255; i++)
                {
                    zValueArray[0, i] = i;
                }

                //Get only the active continuous color table
                if(isFirstSurfaceCutFill())
                {
                    // Cut/fill maps use a color table built from the first active surface's grid,
                    // not the user-selected continuous table.
                    PrintSettings.PrintVariables.ColorBarImage = createBitmap(zValueArray, getCutFillContinuousColorTable());
                } else 
                {
                    PrintSettings.PrintVariables.ColorBarImage = createBitmap(zValueArray, ColorTablesLib.SelectedContinuousColorTable());
                }

                var legendCount = 5;
                var diff = (maxElevation - minElevation) / legendCount;

                PrintSettings.PrintVariables.ElevationsForLegend = new List<double>();

                // Five legend labels run from top to bottom: the first is the maximum and the last
                // the minimum. For cut/fill the three middle labels are NaN; otherwise each is the
                // maximum minus diff times its position.
                for(int i=0; i < 5; i++)
                {
                    if(i == 0) 
                    {
                        PrintSettings.PrintVariables.ElevationsForLegend.Add(maxElevation);
                    } 
                    else if(i == 4) 
                    {
                        PrintSettings.PrintVariables.ElevationsForLegend.Add(minElevation);
                    }
                    else if(isFirstSurfaceCutFill())
                    {
                        PrintSettings.PrintVariables.ElevationsForLegend.Add(Double.NaN);
                    }
                    else 
                    {    
                        PrintSettings.PrintVariables.ElevationsForLegend.Add(maxElevation - diff * i);
                    }
                }
            }
            
            
            // The map page binds to PrintSettings, including the legend values filled in above.
            var page = AddFixedPage(document, _mapTemplatePath, PrintSettings); 
            Func<Size> getPageSize = () => CustomDocumentViewer.PageSize;
            
            try
            {
                // Page size comes from the argument if given, otherwise from a retried printer
                // query, and falls back to the cached size if the query still fails.
                document.DocumentPaginator.PageSize = pageSize ?? getPageSize.RetryOn<Size,PrintQueueException>(RETRY_MILLIS, MAX_ATTEMPTS);
            }
            catch (PrintQueueException)
            {
                document.DocumentPaginator.PageSize = _cachedPageSize;
            }
            
            var mapControl = FindMapControl(page);
            mapControl.IsEnabled = false; //prevents it from getting double clicks on annotations

            // Draws the project layers onto the print map; discreteColorTable is null unless
            // discrete colors are enabled.
            _parent.AddLayersToPrintMap(mapControl, discreteColorTable);

            if (PrintSettings.PrintStatistics)
            {
                var parts = calculatePartsStatistics();
                // Statistics are only meaningful with at least one active design surface and one
                // active original surface; IsEnableStatistics records whether both exist.
                bool hasDesignSurfaces = _parent.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Any((l => l.IsActive && l.IsDesignSurface));
                bool hasExistingSurfaces = _parent.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Any(l => l.IsActive && l.SurfaceType == SurfaceType.OriginalSurface);
                PrintSettings.IsEnableStatistics = hasDesignSurfaces && hasExistingSurfaces;

                foreach (var p in parts)
                {
                    // Each statistics page gets its own data object carrying the page geometry,
                    // because its template is bound to that object and not to PrintSettings.
                    var partsPage = new PartStatisticsPage
                    {
                        Title = p.Title,
                        Statistics = p.Statistics,
                        Margin = PrintSettings.Margin,
                        PageWidth = PrintSettings.PageWidth,
                        PageHeight = PrintSettings.PageHeight,
                    };
                    var statsPage = AddFixedPage(document, _statsTemplatePath, partsPage);
                    mapControl = FindMapControl(statsPage);
                    // Each statistics page shows only the boundary layer and part the statistics
                    // describe, filled with STATS_POLYGON_FILL and zoomed to fit.
                    _parent.AddLayerToPrintMap(mapControl, p.BoundaryLayer, STATS_POLYGON_FILL, p.BoundaryPart);
                    mapControl.ZoomToFullExtent(false);
                }
            }            

            return document;
        }

        /// <summary>
        /// Turns a grid of values into a frozen 32-bit premultiplied BGRA bitmap: the first
        /// dimension is the width and the second the height. For the 1 x 255 color bar the result
        /// is 1 pixel wide and 255 tall.
        /// </summary>
        private WriteableBitmap createBitmap(int[,] zValueArray, ContinuousColorTables continuousColorTables)
        {
            int zColumnCount = zValueArray.GetLength(0);
            int zRowCount = zValueArray.GetLength(1);
            
            var bitmap = new WriteableBitmap(
                zColumnCount,
                zRowCount,
                96,
                96,
                PixelFormats.Pbgra32,
                null); 

            // Bytes per row, rounded up to whole bytes: (1 * 32 + 7) / 8 = 4 for a one-pixel-wide
            // bitmap, so the buffer holds 255 * 4 = 1020 bytes.
            int stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[bitmap.PixelHeight * stride];
            Int32Rect outputRect = new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);

            int i = 0;

            // Rows are written from the highest index down, so the top of the color bar holds
            // value 254 and the bottom holds 0; columns are also reversed.
            for (int py = zRowCount - 1; py >= 0 ; py--)
            {
                for (int px = zColumnCount - 1; px >= 0; px--)
                {
                    if (Double.IsNaN(zValueArray[px, py]))
                    {
                        // Pbgra32 stores bytes in B, G, R, A order; a zero alpha makes the pixel
                        // fully transparent.
                        pixels[i++] = 255;//B
                        pixels[i++] = 255;//G
                        pixels[i++] = 255;//R
                        pixels[i++] = 0;//A
                    }
                    else
                    {
                        var color = BitmapHelpers.MatchColorToContinuousColorTable(continuousColorTables, zValueArray[px,py]);
                        pixels[i++] = color.B;
                        pixels[i++] = color.G;
                        pixels[i++] = color.R;
                        pixels[i++] = color.A;
                    }
                }
            }
            bitmap.WritePixels(outputRect, pixels, stride, 0);
            // Freezing makes the bitmap read-only and usable outside the thread that created it.
            bitmap.Freeze();
       
            return bitmap;
        }

        /// <summary>
        /// Returns the sentinel pair (Double.MaxValue, Double.MinValue) when there are no active
        /// elevation layers; getElevationIndex checks for exactly this pair.
        /// </summary>
        private (double, double) getMinMaxElevation()
        {   
            var min = Double.MaxValue;
            var max = Double.MinValue;

            var elevationLayers = _parent.ProjVars.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();

            if(elevationLayers.Count > 0)
            {
                if(isFirstSurfaceCutFill())
                {
                    // For a cut/fill map, the range comes from the first active layer's grid
                    // statistics.
                    min = elevationLayers.First().GridLayer.Stats.Minimum;
                    max = elevationLayers.First().GridLayer.Stats.Maximum;
                }
                else 
                {
                    foreach (var elevationLayer in elevationLayers)
                {
                    // Only design and original surfaces widen the range; other surface types are
                    // skipped. If none qualify, the sentinels are returned unchanged.
                    if (elevationLayer.SurfaceType == SurfaceType.DesignSurface || elevationLayer.SurfaceType == SurfaceType.OriginalSurface)
                    {
                    min = min > elevationLayer.BitmapAltitudeRangeMin ? elevationLayer.BitmapAltitudeRangeMin : min;
                    max = max < elevationLayer.BitmapAltitudeRangeMax ? elevationLayer.BitmapAltitudeRangeMax : max;
                    }
                }
                }
            }

            return (min,max);
        }
        
        /// <summary>
        /// Builds a raster store from the first active layer's grid and applies the configured
        /// cut/fill scheme and zero range to obtain its color table; returns null when the first
        /// surface is not cut/fill or is not an ElevationLayerVariables.
        /// </summary>
        private ContinuousColorTables getCutFillContinuousColorTable()
        {
            if(isFirstSurfaceCutFill())
            {
                var wrt = _parent.ProjVars.ElevationLayers.GetActive().First() as ElevationLayerVariables;
                if(wrt != null) 
                {
                    RasterStore wrtRasterStore = wrt.GridLayer.ToRasterStore("Serialized Grid");
                    wrtRasterStore.SetContinuousColorTable(ColorSchemeSettings.Instance.CutFillColorScheme, ColorSchemeSettings.Instance.ZeroCutFillRange);

                    return wrtRasterStore.ContinuousColorTable;
                }   
            }
            return null;
        }

        private bool isFirstSurfaceCutFill()
        {
            // True only when the first active elevation layer is a difference (cut/fill) surface;
            // false when no layer is active.
            return _parent.ProjVars.ElevationLayers.FirstOrDefault(l => l.IsActive)?.IsDifference ?? false;

        }

        /// <summary>
        /// Splits the elevation range into equal bands and returns them from highest to lowest. For
        /// example, min 0, max 100 and division 10 give (90,100), (80,90) and so on down to (0,10).
        /// </summary>
        private List<(double, double)> getElevationIndex(int division)
        {
            List<(double, double)> result = new List<(double, double)>();

            var minElevation = Double.MaxValue;
            var maxElevation = Double.MinValue;
            
            (minElevation, maxElevation) = getMinMaxElevation();

            if (minElevation != Double.MaxValue && maxElevation != Double.MinValue)
            {
                double eachDivision = maxElevation - minElevation;
                double min, max = Double.NaN;

                for (var i = 0; i < division; i++)
                {
                    min = minElevation + (eachDivision / division) * (i);
                    max = minElevation + (eachDivision / division) * (i + 1);
                    if (i == division - 1)
                    {
                        // The last band is pinned to the exact maximum so rounding in the step
                        // arithmetic cannot leave a gap at the top.
                        max = maxElevation;
                    }

                    result.Add((min, max));
                }
            }
            
            // Reversing puts the highest band first, which CreateDocument pairs with the top of
            // the color table.
            result.Reverse();

            return result;
        }

        /// <summary>
        /// Collects statistics in a fixed order: whole boundaries, then whole regions, then
        /// individual region polygons. Each group is sorted on its own, so sorting never mixes
        /// groups.
        /// </summary>
        private List<PartStatistics> calculatePartsStatistics()
        {
            var boundaryLayers = _parent.ProjVars.BoundaryLayers.Cast<GeometryLayerVariables>().ToList();
            var regionLayer = _parent.ProjVars.RegionLayers.Cast<GeometryLayerVariables>().ToList();
            var surfaces = _parent.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().ToList();
            // Only active slope indicators are passed on, so inactive ones never supply slope
            // data.
            var slopeIndicators = _parent.ProjVars.OverlayLayers.Where(l => l is SlopeIndicator && l.IsActive).Cast<SlopeIndicator>().ToList();
            var statistics = new List<PartStatistics>();

            if (PrintSettings.PrintBoundaryStatistics)
            {
                var boundaryStats = CalculateDesignSurfaceStatistics(boundaryLayers, surfaces, false, slopeIndicators);
                boundaryStats.Sort();
                statistics.AddRange(boundaryStats);
            }

            if (PrintSettings.PrintRegionStatistics)
            {
                var regionStats = CalculateDesignSurfaceStatistics(regionLayer, surfaces, false, slopeIndicators);
                regionStats.Sort();
                statistics.AddRange(regionStats);
            }

            if (PrintSettings.PrintRegionPartStatistics)
            {
                var regionPartStats = CalculateDesignSurfaceStatistics(regionLayer, surfaces, true, slopeIndicators);
                var pointLayers = _parent.ProjVars.OverlayLayers.Cast<LayerVariables>().ToList();
                foreach (var stat in regionPartStats)
                {
                    // A region polygon takes the title of a point overlay found in its area when
                    // one exists; otherwise it keeps the numbered layer-name title.
                    if (stat.BoundaryLayer is RegionLayerVariables layer && stat.BoundaryPart is RegionPolygon polygon)
                    {
                        var pts = layer.GetRegionPolygonPoints(polygon);
                        var title = PointOverlay.FindAreaTitle(pointLayers, pts);
                        if (!String.IsNullOrEmpty(title))
                            stat.Title = title;
                    }
                }
                regionPartStats.Sort();
                statistics.AddRange(regionPartStats);
            }
            
            return statistics;
        }

        /// <summary>
        /// Produces one PartStatistics per active layer, or one per polygon of an active region
        /// layer when calculateParts is set. Null and inactive layers are skipped, and parts whose
        /// statistics come back null are left out.
        /// </summary>
        public static List<PartStatistics> CalculateDesignSurfaceStatistics
            (IEnumerable<GeometryLayerVariables> layers, IEnumerable<ElevationLayerVariables> surfaces, bool calculateParts, List<SlopeIndicator> slopeIndicators)
        {
            var parts = new List<PartStatistics>();

            foreach (var vars in layers)
            {
                if (vars != null && vars.IsActive)
                {
                    if (calculateParts && vars is RegionLayerVariables)
                    {
                        // Getting Region Polygon Statistics
                        // Can only do this for RegionLayerVariables
                        var regionVars = vars as RegionLayerVariables;
                        
                        // to number the polygons if multiple
                        int count = 1;
                        foreach (var regionPolygon in regionVars.Polygons)
                        {
                            double? heading = null;
                            double? mainLineSlope = null;
                            double? sideLineHeading = null;
                            double? sideLineSlope = null;
                            double? slope = null;
                            double? slopeLineHeading = null;

                            // A slope indicator found for this polygon supplies headings and
                            // slopes; the slopes are passed with their signs flipped.
                            var slopeIndicator = SlopeIndicator.FindAreaSlope(slopeIndicators, vars, regionPolygon);
                            if (slopeIndicator != null)
                            {
                                heading = slopeIndicator.Heading;
                                mainLineSlope = -slopeIndicator.MainLineSlope;
                                sideLineHeading = slopeIndicator.SideLineHeading;
                                sideLineSlope = -slopeIndicator.SideLineSlope;
                                slope = -slopeIndicator.Slope;
                                slopeLineHeading = slopeIndicator.SlopeLineHeading;
                            }
                            
                            var stats = ElevationLayerVariables.CalculateDesignSurfaceStatistics(
                                vars, regionPolygon, surfaces, heading, mainLineSlope, sideLineHeading, 
                                sideLineSlope, slopeLineHeading, slope);
                            if (stats != null)
                            {
                                string title = vars.DisplayName;
                                if (String.IsNullOrEmpty(title))
                                    title = "???";
                                // count rises only when a part is added, so parts are numbered 1,
                                // 2, 3 in order with no gaps; a nameless layer shows as "??? (1)".
                                title += " (" + (count++) + ")";

                                parts.Add(new PartStatistics
                                {
                                    Statistics = stats,
                                    Title = title,
                                    BoundaryLayer = vars, 
                                    BoundaryPart = regionPolygon
                                });
                            }
                        }
                    }
                    else
                    { 
                        double? heading = null;
                        double? mainLineSlope = null;
                        double? sideLineHeading = null;
                        double? sideLineSlope = null;
                        double? slope = null;
                        double? slopeLineHeading = null;

                        // The whole-layer case looks up a slope indicator with a null part.
                        var slopeIndicator = SlopeIndicator.FindAreaSlope(slopeIndicators, vars, null);
                        if (slopeIndicator != null)
                        {
                            heading = slopeIndicator.Heading;
                            mainLineSlope = -slopeIndicator.MainLineSlope;
                            sideLineHeading = slopeIndicator.SideLineHeading;
                            sideLineSlope = -slopeIndicator.SideLineSlope;
                            slope = -slopeIndicator.Slope;
                            slopeLineHeading = slopeIndicator.SlopeLineHeading;
                        }
                        var stats = ElevationLayerVariables.CalculateDesignSurfaceStatistics(
                            vars, null, surfaces, heading, mainLineSlope, sideLineHeading, sideLineSlope, slopeLineHeading, slope);
                        if (stats != null)
                        {
                            string title = vars.DisplayName;
                            if (String.IsNullOrEmpty(title))
                                title = "???";

                            parts.Add(new PartStatistics
                            {
                                Statistics = stats,
                                Title = title,
                                BoundaryLayer = vars
                            });
                        }
                    }
                }
            }
            return parts;
        }

        /// <summary>
        /// Loads a fresh copy of the template on each call, sets data as its DataContext when data
        /// is given, appends it to the document, and returns the page so the caller can find
        /// controls inside it.
        /// </summary>
        public static FixedPage AddFixedPage(FixedDocument doc, string pageTemplatePath, object data)
        {
            var templatePage = LoadTemplate(pageTemplatePath) as FixedPage;

            if (data != null)
                templatePage.DataContext = data;
            
            var page = new PageContent { Child = templatePage };
            doc.Pages.Add(page);
            return templatePage;
        }

        public static MapControl FindMapControl(FixedPage page)
        {
            return FindChild<MapControl>(page, null);
        }

        public static MapControl FindMapControl(FixedPage page, string name)
        {
            return FindChild<MapControl>(page, name);
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first T found, or the first T
        /// whose Name equals childName when a name is given. The search only descends into children
        /// that are not T, so a T nested inside another T is never reached.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
            where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            T foundChild = null;

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (!(child is T castedChild))
                {
                    foundChild = FindChild<T>(child, childName);

                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    // A T that is not a FrameworkElement has no Name, so it cannot match a named
                    // search and is skipped.
                    if (!(child is FrameworkElement frameworkElement))
                    {
                        continue;
                    }

                    if (frameworkElement.Name == childName)
                    {
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    foundChild = (T)child;
                    break;
                }
            }
            return foundChild;
        }

        public static object LoadTemplate(string templatePath)
        {
            object templateObj;
            // The directory of the template becomes the parser's base URI so that relative
            // references inside the XAML, such as images, resolve against the template's folder.
            var path = Path.GetFullPath(templatePath);
            var contentBaseUri = Path.GetDirectoryName(path);
            using (var fileStream = File.OpenRead(path))
            {
                var context = new ParserContext { BaseUri = new Uri(contentBaseUri + @"\") };
                templateObj = XamlReader.Load(fileStream, context);
            }

            return templateObj;
        }

        private void onPrintSettingsChanged(object sender, PropertyChangedEventArgs args)
        {
            // Ignores changes raised before the first document exists, including those set up in
            // the constructor.
            if (_document == null) return;
            
            if (args.PropertyName == nameof(MapPrintSettings.PrintStatistics) ||
    			args.PropertyName == nameof(MapPrintSettings.PrintBoundaryStatistics) ||
    			args.PropertyName == nameof(MapPrintSettings.PrintRegionStatistics) ||
    			args.PropertyName == nameof(MapPrintSettings.PrintRegionPartStatistics) || 
			    args.PropertyName == nameof(MapPrintSettings.ShowColorRangeIndex) || 
                args.PropertyName == nameof(MapPrintSettings.UseDiscreteColor) )
			{
                // Any listed setting changes what pages or legend the document holds, so the whole
                // document is rebuilt. The new pages need the logo applied again before the viewer
                // receives them.
                _document = CreateDocument(pageSize: null);
                tryLoadLogo(PrintSettings.PrintVariables.LogoFilename);
                DocumentViewer.Document = _document;
                // Legend-only changes keep the current zoom; changes that can add or remove
                // statistics pages refit to two pages across.
                if (args.PropertyName != nameof(MapPrintSettings.ShowColorRangeIndex) && args.PropertyName != nameof(MapPrintSettings.UseDiscreteColor))
                    DocumentViewer.FitToMaxPagesAcross(2);
                DocumentViewer.AdjustMapExtent(_document);   
			}
        }

        private void buttonSelectLogo_Click(object sender, RoutedEventArgs e)
        {
            // The chosen file is saved to the project print variables only when it exists and
            // loads as an image.
            var filename = FileIoHelpers.GetFilenameToOpen("", "", "Image Files(*.PNG;*.BMP;*.JPG;*.GIF)|*.PNG;*.BMP;*.JPG;*.GIF|All files (*.*)|*.*", "");
            if(File.Exists(filename) && setLogo(filename))
                PrintSettings.PrintVariables.LogoFilename = filename;
        }

        /// <summary>
        /// Loads the given image, or the bundled default when filename is null, and puts it into
        /// every Image named LogoImage on every page of the current document. Any failure shows a
        /// message box and returns false.
        /// </summary>
        private bool setLogo(string filename)
        {
            WriteableBitmap bitmap = null;
            
            try
            {
                try
                {
                    bitmap = BitmapHelpers.LoadImage(filename ?? "Resources/PrintTemplates/logo.png");
                }
                catch (Exception) when (filename == null)
                {
                    throw;
                }

                var doc = _document;
                for (var i = 0; i < doc.Pages.Count; i++)
                {
                    var img = FindChild<Image>(doc.Pages[i].Child, "LogoImage");
                    if (img != null)
                        img.Source = bitmap;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Problem reading logo");
                return false;
            }

            return bitmap != null;
        }

        private void buttonClearLogo_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the stored filename and loading the default means the next rebuild and the
            // next window load also fall back to the global or default logo.
            PrintSettings.PrintVariables.LogoFilename = null;
            setLogo(null);
        }
    }
}
