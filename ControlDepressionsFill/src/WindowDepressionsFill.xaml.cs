/*
 * Code-behind for the depressions fill window, which is bound to a DepressionsFillData and drives
 * its editor. Loading the window starts a fill run. Closing stops pending work and removes the
 * temporary map layer, and OnClose can first turn the latest result into a design elevation layer.
 */
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using System;
using System.ComponentModel;
using System.Windows;

namespace ControlDepressionsFill
{
    /// <summary>
    /// Interaction logic for WindowDepressionsFill.xaml
    /// </summary>
    public partial class WindowDepressionsFill : Window
    {
        public WindowDepressionsFill()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closing += OnClosing;
            Closed += OnClosed;
        }

        private DepressionsFillData Data { get { return DataContext as DepressionsFillData; } }
        /// <summary>
        /// Both properties assume DataContext is a DepressionsFillData with its editor attached;
        /// otherwise the handlers below throw.
        /// </summary>
        private DepressionsFillEditor Editor { get { return Data.Editor as DepressionsFillEditor; } }

        private void OnClosing(object sender, CancelEventArgs args)
        {
            Editor.OnClosing();
        }

        private void OnClose(object sender, RoutedEventArgs args)
        {

            // Nothing is added when the option is off or no run has finished, since
            // ResultRasterStore stays null until a run completes.
            if (Data.OutputSurfaceLayer)
            {
                var elevationLayer = Data.ResultRasterStore;
                if (elevationLayer != null)
                {

                    // The new layer reuses the result's grid, georeferencing, colors and bitmap,
                    // takes the envelope's X and Y as its origin, and is added as a design surface
                    // named Depressions.
                    var elv = new ElevationLayerVariables
                    {
                        DataUnits = "METERS",
                        GridLayer = new MapLib.SerializableGridLayer
                        {
                            Grid = elevationLayer.GetGrid(),
                            UtmNS = elevationLayer.UTMNS,
                            UtmZone = elevationLayer.UTMZone,
                            PixelSize = elevationLayer.CellWidth,
                            Origin = new Point(elevationLayer.Envelope.X, elevationLayer.Envelope.Y),
                            NullValue = elevationLayer.NullValue
                        },
                        DisplayName = "Depressions",
                        SurfaceType = SurfaceType.DesignSurface,
                        SourceColorTableList = elevationLayer.ColorTableList,
                        SourceContinuousColorTable = elevationLayer.ContinuousColorTable,
                        ElevationBitmap = Data.ResultBitmap
                    };
                    var parms = Tuple.Create<ElevationLayerVariables, ElevationLayerVariables, int, bool, MapLib.SerializableGridLayer>(elv, null, 0, true, null);
                    LayerAddDesignElevation.Execute(parms, Editor.MapControl);
                }
         
            }

            // Close raises Closing and Closed, which stop the editor and remove the temporary
            // layer.
            Close();
        }

        private void OnLoaded(object sender, System.EventArgs args)
        {
            Editor.Update();
        }

        private void OnClosed(object sender, System.EventArgs args)
        {
            Editor.Clear();
        }

        private void OnApply(object sender, RoutedEventArgs args)
        {
        }
    }
}
