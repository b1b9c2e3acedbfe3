using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using System.Xml.Serialization;
using Microsoft.Win32;
using CommonLib;
using System.Security.Principal;

namespace MapLib
{
    /// <summary>
    /// Grid file container with three Grids: ElevationGrid (z), PlaneOfBestFitGrid and CutFillGrid
    /// </summary>
    [Serializable]
    public class PctEarthworksGrid : DependencyObject
    {
        /// <summary>
        /// A null default means a layer that was never set stays null. XmlSerializer writes the
        /// public CLR wrappers, and these must match the names given to Register.
        /// </summary>
        public static readonly DependencyProperty ElevationGridProperty = DependencyProperty.Register("ElevationGrid", typeof(SerializableGridLayer), typeof(PctEarthworksGrid), new FrameworkPropertyMetadata(null,
                    new PropertyChangedCallback(OnElevationGridPropertyChanged)));

        /// <summary>
        /// (z) Latitudinal, Longitudinal, Elevation grid file
        /// </summary>
        public SerializableGridLayer ElevationGrid
        {
            get { return (SerializableGridLayer)GetValue(ElevationGridProperty); }
            set { SetValue(ElevationGridProperty, value); }
        }

        // Callback
        public static void OnElevationGridPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e){
            // The callback reads the values only and changes no state.
            var newValue = e.NewValue;
            var oldValue = e.OldValue;
        }

        public static readonly DependencyProperty PlaneOfBestFitGridProperty = DependencyProperty.Register("PlaneOfBestFitGrid", typeof(SerializableGridLayer), typeof(PctEarthworksGrid), new FrameworkPropertyMetadata(null,
                    new PropertyChangedCallback(OnPlaneOfBestFitGridPropertyChanged)));
        /// <summary>
        /// (hxy) Latitudinal, Longitudinal, Elevation grid coordinates for the plane of best fit
        /// </summary>
        public SerializableGridLayer PlaneOfBestFitGrid
        {
            get { return (SerializableGridLayer)GetValue(PlaneOfBestFitGridProperty); }
            set { SetValue(PlaneOfBestFitGridProperty, value); }
        }

        // Callback
        public static void OnPlaneOfBestFitGridPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e){
            var newValue = e.NewValue;
            var oldValue = e.OldValue;
        }


        public static readonly DependencyProperty CutFillGridProperty = DependencyProperty.Register("CutFillGrid", typeof(SerializableGridLayer), typeof(PctEarthworksGrid), new FrameworkPropertyMetadata(null,
            new PropertyChangedCallback(OnCutFillGridPropertyChanged)));

        /// <summary>
        /// Latitudinal, Longitudinal cut fill grid: the difference between elevation and the plane of best fit
        /// </summary>
        public SerializableGridLayer CutFillGrid
        {
            get { return (SerializableGridLayer)GetValue(CutFillGridProperty); }
            set { SetValue(CutFillGridProperty, value); }
        }

        // Callback
        public static void OnCutFillGridPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e){
            var newValue = e.NewValue;
            var oldValue = e.OldValue;
        }

    }

    public class PctEarthworksGridHelpers
    {
        /// <summary>
        /// Export (for sharing with externals) Any 3 grid layers required for the rate computation (other than dem )
        /// </summary>
        /// <param name="outputFolder">output folder</param>
        /// <param name="elevationGrid">The SerializableGridLayer used for (z dimension) elevation.</param>
        /// <param name="cutFillGrid">A SerializableGridLayer representing the difference between the (z dimension) elevation and the plane of best fit used for (x) cut fill (yield) calculations.</param>
        /// <returns></returns>
        public static bool ExportPctEarthworksGrid(string outputFolder, SerializableGridLayer elevationGrid, SerializableGridLayer cutFillGrid)
        {
            return ExportPctEarthworksGrid(outputFolder, elevationGrid, null, cutFillGrid);
        }
        /// <summary>
        /// Export (for sharing with externals) Any 3 grid layers required for the rate computation (other than dem )
        /// </summary>
        /// <param name="outputFolder">output folder</param>
        /// <param name="elevationGrid">The SerializableGridLayer used for (z dimension) elevation.</param>
        /// <param name="planeOfBestFitGrid">A SerializableGridLayer representing the plane of best fit for elevation to calculate (x) cut fill (yield).</param>
        /// <param name="cutFillGrid">A SerializableGridLayer representing the difference between the (z dimension) elevation and the plane of best fit used for (x) cut fill (yield) calculations.</param>
        /// <returns></returns>
        public static bool ExportPctEarthworksGrid(string outputFolder, SerializableGridLayer elevationGrid, SerializableGridLayer planeOfBestFitGrid, SerializableGridLayer cutFillGrid)
        {
            bool retVal = false;
            // At least two of the three grids are required. GridIsNullCount returns -1 only for an
            // empty or null list, which cannot happen with this fixed three-item list.
            if(GridIsNullCount(new List<SerializableGridLayer>() { elevationGrid, planeOfBestFitGrid, cutFillGrid }) > 1)
            {
                MessageBoxHelper.Show("There are insufficient layers available to create a PCT Earthworks Grid file!");
                return false;
            }
            SaveFileDialog dlg = new SaveFileDialog();
            string filename = "PCT Earthworks.PctEarthworksGrid";
            dlg.Filter = "PCT Earthworks grid (*.PctEarthworksGrid)|*.PctEarthworksGrid";
            dlg.RestoreDirectory = true;
            dlg.InitialDirectory = outputFolder;
            dlg.FileName = filename;
            // ShowDialog returns bool?. A cancelled or closed dialog gives false and nothing is
            // written.
            if (dlg.ShowDialog() == true)
            {
                retVal = ExportPctEarthworksGridUsingFilename(dlg.FileName, elevationGrid, planeOfBestFitGrid, cutFillGrid);
            }
            return retVal;
        }

        /// <summary>
        /// Export (for sharing with externals) Any 3 grid layers required for the rate computation (other than dem )
        /// </summary>
        /// <param name="filename">output filename</param>
        /// <param name="elevationGrid">The SerializableGridLayer used for (z dimension) elevation.</param>
        /// <param name="cutFillGrid">A SerializableGridLayer representing the difference between the (z dimension) elevation and the plane of best fit used for (x) cut fill (yield) calculations.</param>
        /// <returns></returns>
        public static bool ExportPctEarthworksGridUsingFilename(string filename, SerializableGridLayer elevationGrid, SerializableGridLayer cutFillGrid)
        {
            return ExportPctEarthworksGridUsingFilename(filename, elevationGrid, null, cutFillGrid);
        }

        /// <summary>
        /// Export (for sharing with externals) Any 3 grid layers required for the rate computation (other than dem )
        /// </summary>
        /// <param name="filename">output filename</param>
        /// <param name="elevationGrid">The SerializableGridLayer used for (z dimension) elevation.</param>
        /// <param name="cutFillGrid">A SerializableGridLayer representing the difference between the (z dimension) elevation and the plane of best fit used for (x) cut fill (yield) calculations.</param>
        /// <param name="planeOfBestFitGrid">A SerializableGridLayer representing the plane of best fit for elevation to calculate (x) cut fill (yield).</param>
        /// <returns></returns>
        public static bool ExportPctEarthworksGridUsingFilename(string filename, SerializableGridLayer elevationGrid, SerializableGridLayer planeOfBestFitGrid, SerializableGridLayer cutFillGrid)
        {
            bool retVal = false;

            // This repeats the check for callers that skip the dialog overload.
            if (GridIsNullCount(new List<SerializableGridLayer>() { elevationGrid, planeOfBestFitGrid, cutFillGrid }) > 1)
            {
                MessageBoxHelper.Show("There are insufficient layers available to create a PCT Earthworks Grid file!");
                return false;
            }
            try
            {
                // Any existing file is removed before writing. If serialization then fails, the
                // old file is already gone.
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                PctEarthworksGrid filegrid = new PctEarthworksGrid();
                // Exactly one grid may be null here. Each branch assigns only the non-null ones,
                // so the null layer stays unset and keeps its null default in the output.
                if(elevationGrid == null)
                {
                    // RoundGridValues changes the caller's layer in place and returns that same
                    // instance. The caller's grids are rounded to 3 decimals after export; for
                    // example, 12.34567 becomes 12.346.
                    filegrid.PlaneOfBestFitGrid = RoundGridValues(planeOfBestFitGrid, 3);
                    filegrid.CutFillGrid = RoundGridValues(cutFillGrid, 3);
                }
                else if (planeOfBestFitGrid == null)
                {
                    filegrid.ElevationGrid = RoundGridValues(elevationGrid, 3);
                    filegrid.CutFillGrid = RoundGridValues(cutFillGrid, 3);
                }
                else if (cutFillGrid == null)
                {
                    filegrid.ElevationGrid = RoundGridValues(elevationGrid, 3);
                    filegrid.PlaneOfBestFitGrid = RoundGridValues(planeOfBestFitGrid, 3);
                }
                else
                {
                    filegrid.ElevationGrid = RoundGridValues(elevationGrid, 3);
                    filegrid.PlaneOfBestFitGrid = RoundGridValues(planeOfBestFitGrid, 3);
                    filegrid.CutFillGrid = RoundGridValues(cutFillGrid, 3);
                }

                XmlSerializer serializer = new XmlSerializer(typeof(PctEarthworksGrid));
                TextWriter textWriter;
                // Disposing the writer flushes and closes the file before access is granted on it.
                using (textWriter = new StreamWriter(filename))
                {
                    serializer.Serialize(textWriter, filegrid);
                }

                // Authenticated users get access so the exported file can be used by other
                // accounts on the machine.
                FileHelpers.GrantAccess(filename, WellKnownSidType.AuthenticatedUserSid);

                MessageBoxHelper.Show("PCT Earthworks grid saved to " + filename + ".");

                retVal = true;
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, false);
                MessageBoxHelper.Show("There was a problem: " + ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// check the list of grid layers to find out how many are null
        /// </summary>
        /// <param name="gridList">A list of grid layers to count</param>
        /// <returns>Then count of the number of layers in the gridList that are null or void</returns>
        public static int GridIsNullCount(List<SerializableGridLayer> gridList)
        {
            // -1 marks a null or empty list. Callers that test for "> 1" treat it as enough
            // layers.
            if(gridList == null || gridList.Count == 0)
            {
                return -1; // error parameters
            }
            int nullCount = 0;
            foreach(var layer in gridList)
            {
                if(layer == null)
                {
                    nullCount++;
                }
            }
            return nullCount;
        }

        /// <summary>
        /// Add SerializableGridLayers
        /// </summary>
        /// <param name="layer1">A SerializableGridLayer</param>
        /// <param name="layer2">A SerializableGridLayer</param>
        /// <returns>layer1 + layer2</returns>
        public static SerializableGridLayer AddSerializableGridLayers(SerializableGridLayer layer1, SerializableGridLayer layer2)
        {
            // Both layers must share pixel size, hemisphere and zone, because the overlap is
            // computed in one coordinate frame. Null layers throw at these checks, before the null
            // test further down.
            if(layer1.PixelSize != layer2.PixelSize)
            {
                throw new Exception("Error. Serializable Grid Layers must have the same pixel size!");
            }
            if (layer1.UtmNS != layer2.UtmNS)
            {
                throw new Exception("Error. Serializable Grid Layers must have the same UTM Hemisphere values!");
            }
            if (layer1.UtmZone != layer2.UtmZone)
            {
                throw new Exception("Error. Serializable Grid Layers must have the same UTM Zone values!");
            }
            SerializableGridLayer result = null;
            // The result covers only the overlap of the two layers: the larger origin and the
            // smaller far edge. Origins (0,0) and (10,0) with widths 100 and 50 at pixel size 1
            // give an origin at (10,0) and an xLength of 50.
            var origin = new Point(Math.Max(layer1.Origin.X, layer2.Origin.X), Math.Max(layer1.Origin.Y, layer2.Origin.Y));
            Double xLength = Math.Min((layer1.Origin.X + (layer1.Grid.GetLength(0) * layer1.PixelSize)) - origin.X, (layer2.Origin.X + (layer2.Grid.GetLength(0) * layer2.PixelSize)) - origin.X);
            Double yLength = Math.Min((layer1.Origin.Y + (layer1.Grid.GetLength(1) * layer1.PixelSize)) - origin.Y, (layer2.Origin.Y + (layer2.Grid.GetLength(1) * layer2.PixelSize)) - origin.Y);
            int xCount = Convert.ToInt32(xLength / layer1.PixelSize);
            int yCount = Convert.ToInt32(yLength / layer1.PixelSize);
            int x1Index = Convert.ToInt32((origin.X - layer1.Origin.X) / layer1.PixelSize);
            // Row indices count from the top edge (origin Y plus height) downwards, so the row
            // offset is the distance from each layer's top edge to the overlap's top edge. This is
            // not measured from the origin.
            int y1Index = Convert.ToInt32((layer1.Origin.Y + (layer1.Grid.GetLength(1) * layer1.PixelSize) - (origin.Y + yLength)) / layer1.PixelSize);
            int x2Index = Convert.ToInt32((origin.X - layer2.Origin.X) / layer2.PixelSize);
            int y2Index = Convert.ToInt32((layer2.Origin.Y + (layer2.Grid.GetLength(1) * layer2.PixelSize) - (origin.Y + yLength)) / layer2.PixelSize);

            if (layer1 != null && layer2 != null)
            {
                result = new SerializableGridLayer()
                {
                    UtmNS = layer1.UtmNS,
                    UtmZone = layer1.UtmZone,
                    NullValue = layer1.NullValue,
                    PixelSize = layer1.PixelSize,
                    Origin = origin
                };
                // The result starts as all NullValue. A cell is summed only when neither input is
                // its layer's NullValue, and takes layer1's NullValue otherwise.
                var resultGrid = GridHelpers.InitializeGridWithValue(xCount, yCount, result.NullValue);
                for (int x = 0; x < xCount; x++)
                {
                    for (int y = 0; y < yCount; y++)
                    {
                        if (layer1.Grid[x + x1Index, y + y1Index] != layer1.NullValue && layer2.Grid[x + x2Index, y + y2Index] != layer2.NullValue)
                        {
                            resultGrid[x, y] = layer1.Grid[x + x1Index, y + y1Index] + layer2.Grid[x + x2Index, y + y2Index];
                        }
                    }
                }
                result.Grid = resultGrid;
            }
            return result;
        }

        /// <summary>
        /// layerToSubtract from layer1
        /// </summary>
        /// <param name="layer1"></param>
        /// <param name="layerToSubtract"></param>
        /// <returns>layer1 - layerToSubtract</returns>
        public static SerializableGridLayer SubtractSerializableGridLayers(SerializableGridLayer layer1, SerializableGridLayer layerToSubtract)
        {
            if (layer1.PixelSize != layerToSubtract.PixelSize)
            {
                throw new Exception("Error. Serializable Grid Layers must have the same pixel size!");
            }
            if (layer1.UtmNS != layerToSubtract.UtmNS)
            {
                throw new Exception("Error. Serializable Grid Layers must have the same UTM Hemisphere values!");
            }
            if (layer1.UtmZone != layerToSubtract.UtmZone)
            {
                throw new Exception("Error. Serializable Grid Layers must have the same UTM Zone values!");
            }

            SerializableGridLayer result = null;
            // The overlap is computed the same way as in AddSerializableGridLayers: the larger
            // origin, the smaller far edge and a top-down row offset.
            var origin = new Point(Math.Max(layer1.Origin.X, layerToSubtract.Origin.X), Math.Max(layer1.Origin.Y, layerToSubtract.Origin.Y));
            Double xLength = Math.Min((layer1.Origin.X + (layer1.Grid.GetLength(0) * layer1.PixelSize)) - origin.X, (layerToSubtract.Origin.X + (layerToSubtract.Grid.GetLength(0) * layerToSubtract.PixelSize)) - origin.X);
            Double yLength = Math.Min((layer1.Origin.Y + (layer1.Grid.GetLength(1) * layer1.PixelSize)) - origin.Y, (layerToSubtract.Origin.Y + (layerToSubtract.Grid.GetLength(1) * layerToSubtract.PixelSize)) - origin.Y);
            int xCount = Convert.ToInt32(xLength / layer1.PixelSize);
            int yCount = Convert.ToInt32(yLength / layer1.PixelSize);
            int x1Index = Convert.ToInt32((origin.X - layer1.Origin.X) / layer1.PixelSize);
            int y1Index = Convert.ToInt32((layer1.Origin.Y + (layer1.Grid.GetLength(1) * layer1.PixelSize) - (origin.Y + yLength)) / layer1.PixelSize);
            int x2Index = Convert.ToInt32((origin.X - layerToSubtract.Origin.X) / layerToSubtract.PixelSize);
            int y2Index = Convert.ToInt32((layerToSubtract.Origin.Y + (layerToSubtract.Grid.GetLength(1) * layer1.PixelSize) - (origin.Y + yLength)) / layerToSubtract.PixelSize);

            if (layer1 != null && layerToSubtract != null)
            {
                result = new SerializableGridLayer()
                {
                    UtmNS = layer1.UtmNS,
                    UtmZone = layer1.UtmZone,
                    NullValue = layer1.NullValue,
                    PixelSize = layer1.PixelSize,
                    Origin = origin
                };
                var resultGrid = GridHelpers.InitializeGridWithValue(xCount, yCount, result.NullValue);
                for (int x = 0; x < xCount; x++)
                {
                    for (int y = 0; y < yCount; y++)
                    {
                        // A cell is written only where both layers have data. Elsewhere it keeps
                        // layer1's NullValue. The result is layer1 minus layerToSubtract, so the
                        // order of the arguments matters.
                        if (layer1.Grid[x + x1Index, y + y1Index] != layer1.NullValue && layerToSubtract.Grid[x + x2Index, y + y2Index] != layerToSubtract.NullValue)
                        {
                            resultGrid[x, y] = layer1.Grid[x + x1Index, y + y1Index] - layerToSubtract.Grid[x + x2Index, y + y2Index];
                        }
                    }
                }
                result.Grid = resultGrid;
            }
            return result;
        }

        /// <summary>
        /// Round the grid values in serializableGridLayer to decimalPlaces (currently only used to round values to 3 decimal places );
        /// </summary>
        /// <param name="serializableGridLayer">the grid layer to round</param>
        /// <param name="decimalPlaces">the number of decimal paces to keep</param>
        /// <returns>A rounded version of the grid so the files are smaller</returns>
        public static SerializableGridLayer RoundGridValues(SerializableGridLayer serializableGridLayer, int decimalPlaces)
        {
            // This overwrites Grid on the passed layer and returns the same object, not a copy.
            // NullValue is passed through to GridHelpers.RoundGridValues.
            serializableGridLayer.Grid = GridHelpers.RoundGridValues(serializableGridLayer.Grid, decimalPlaces, serializableGridLayer.NullValue);
            return serializableGridLayer;
        }
    }
}
