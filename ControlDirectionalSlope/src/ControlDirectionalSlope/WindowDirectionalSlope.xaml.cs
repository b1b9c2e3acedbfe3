/*
 * Gives the user a window for the directional slope settings and drives the editor's preview,
 * result and cleanup. Once loaded it starts a calculation, and Apply runs another with the current
 * settings. The close handler stops the editor and, if OutputSurfaceLayer is set and a result
 * exists, adds a copy of the result to the project tree before closing. Closing the window marks
 * the editor as closing, and Closed deletes the temporary slope layer from the map.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using MapLib;
using ControlLayerManagement.Models;
using ControlLayerManagement.Commands;

namespace ControlDirectionalSlope
{
    /// <summary>
    /// Window for directional slope layer parameters.
    /// </summary>
    public partial class WindowDirectionalSlope : Window
    {
        #region Constructors

        public WindowDirectionalSlope()
        {
            InitializeComponent();

            // Loaded starts the first calculation once the window is shown; Closed removes the
            // temporary map layer.
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        #endregion

        #region Private properties

        /// <summary>
        /// Both accessors depend on DataContext being a DirectionalSlopeData with an editor
        /// attached, as CreateControlWindow sets up.
        /// </summary>
        private DirectionalSlopeData _data
        {
            get { return DataContext as DirectionalSlopeData; }
        }

        private DirectionalSlopeEditor _editor
        {
            get { return _data.Editor as DirectionalSlopeEditor; }
        }

        #endregion


        #region Event Handlers

        /// <summary>
        /// Window exiting.
        /// </summary>
        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            // Sets the editor's closing flag and cancels its worker, so pending completion
            // handlers skip rendering.
            _editor.OnClosing();
        }


        /// <summary>
        /// Close the dialog. Optionally apply the slope.
        /// </summary>
        private void onClose(object sender, RoutedEventArgs args)
        {
            // Called before ResultRasterStore is read, so a calculation still running will not
            // render its result on the map.
            _editor.OnClosing();

            if (_data.OutputSurfaceLayer)
            {
                // Generate the slope surface in main projec tree.
                var slopeSurface = _data.ResultRasterStore;
                // Null when no active surface existed or no calculation has finished, and then no
                // layer is added.
                if (slopeSurface != null)
                {
                    // Copies the result's grid, UTM zone, null value and colours; cell width
                    // becomes the pixel size and the envelope corner the origin.
                    ElevationLayerVariables newLayer = new ElevationLayerVariables()
                    {
                        GridLayer = new SerializableGridLayer()
                        {
                            Grid = slopeSurface.GetGrid(),
                            UtmNS = slopeSurface.UTMNS,
                            UtmZone = slopeSurface.UTMZone,
                            PixelSize = slopeSurface.CellWidth,
                            Origin = new System.Windows.Point(slopeSurface.Envelope.X, slopeSurface.Envelope.Y),
                            NullValue = slopeSurface.NullValue
                        },
                        DisplayName = "Directional Slope",
                        SurfaceType = SurfaceType.Unknown,
                        SourceColorTableList = slopeSurface.ColorTableList,
                        SourceContinuousColorTable = slopeSurface.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap
                    };

                    var layerArgs = Tuple.Create(newLayer, null as ElevationLayerVariables, 0, true, null as SerializableGridLayer);
                    LayerAddDesignElevation.Execute(layerArgs, _editor.MapControl);
                }
            }

            // Close raises Closing and Closed, so the temporary slope layer is deleted only after
            // the permanent copy has been added.
            Close();
        }

        /// <summary>
        /// Loaded callback.
        /// </summary>
        private void onLoaded(object sender, EventArgs args)
        {
            // Calc and display slope.
            _editor.Update();
        }

        /// <summary>
        /// Window closed.
        /// </summary>
        private void onClosed(object sender, EventArgs args)
        {
            // Clear the slope.
            _editor.Clear();
        }

        /// <summary>
        /// Apply changes to elevations / slopes.
        /// </summary>
        private void onApply(object sender, System.Windows.RoutedEventArgs args)
        {
            // Reuses the cached source grid and smoothed grid unless the smoothing steps changed,
            // then recalculates the slopes.
            _editor.Update();
        }

        /// <summary>
        /// Handle mouse button release.
        /// </summary>
        private void mouseRotationStoppedEvent(object sender, EventArgs e)
        {
        }

        #endregion

    }
}
