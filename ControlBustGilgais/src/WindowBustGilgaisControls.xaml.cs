/*
 * Dialog for the gilgai-busting tool, driving a BustGilgaisEditor taken from its BustGilgaisData
 * DataContext. On load it restores the cached compaction ratio into the data's cut/fill ratio.
 * Apply runs the editor's calculation. Close saves the ratio back and adds the result grid to the
 * map as a new design elevation layer. Closing and Closed notify the editor, cancel busy work and
 * clear the editor, and most steps report telemetry. DataContext must hold a BustGilgaisData with
 * a BustGilgaisEditor before Loaded fires.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Windows;
using CommonWindows.HelperCode;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlPlaneOfBestFit;
using MapLib;
using static CommonLib.HelperCode.CacheUtil;
using static CommonLib.Telemetry;

namespace ControlBustGilgais
{
    /// <summary>
    /// Window for setting controls for busting gilgais
    /// </summary>
    public partial class WindowBustGilgaisControls : Window
    {
        public const string TOOL_NAME = "Gilgais";

        /// <summary>
        /// Set only by the Cancel button, so onClosing reports "Cancel" rather than "Close".
        /// </summary>
        bool _cancel;
        /// <summary>
        /// Carries the compaction ratio through the cache: copied into the cut/fill ratio on load
        /// and back out on close.
        /// </summary>
        readonly DirtBalancingOptions _balancing = new DirtBalancingOptions();

        public WindowBustGilgaisControls()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// A DataContext of another type makes this null, and every caller's ! dereference then
        /// throws NullReferenceException.
        /// </summary>
        BustGilgaisData? _data => DataContext as BustGilgaisData;
        BustGilgaisEditor? _editor => _data!.Editor as BustGilgaisEditor;

        /// <summary>
        /// Lets onClosing report how long the window stayed open.
        /// </summary>
        readonly DateTime _opened = DateTime.UtcNow;

        void onClickApply(object sender, RoutedEventArgs args)
        {
            TrackFeature(TOOL_NAME, "Preview", "Design", "Window");
            _editor!.Calculate();
        }

        void onClickClose(object sender, RoutedEventArgs args)
        {
            // The Closing and Closed handlers run during this call, before the layer below is
            // built from _data.
            Close();

            var grid = _data!.ResultRasterStore;
            // With no result grid, the ratio is not saved and no layer is added.
            if (grid is null)
                return;

            _balancing.CompactionRatio = _data!.CutFillRatio;
            SaveCachableValues(_balancing);

            _data!.BusyStatus.Cancel();

            {
                var sl = _data.SurfaceLayer;

                // Georeference comes from the source surface, while cell size and origin come from
                // the result grid. The name strips any existing " (busted)" before appending it,
                // so "Site (busted)" stays "Site (busted)" instead of stacking suffixes.
                var dl = new ElevationLayerVariables
                {
                    DataUnits = "METERS",
                    GridLayer = new SerializableGridLayer
                                {
                                    Grid = grid.GetGrid(),
                                    UtmNS = sl.GridLayer.UtmNS,
                                    UtmZone = sl.GridLayer.UtmZone,
                                    PixelSize = grid.CellWidth,
                                    Origin = new Point(grid.Envelope.X, grid.Envelope.Y),
                                    NullValue = grid.NullValue
                                },
                    DisplayName = $"{sl.DisplayName.Replace(" (busted)", "")} (busted)",
                    SurfaceType = SurfaceType.DesignSurface
                };

                // Only the new layer and the flag true are supplied; the remaining slots are null
                // or zero.
                var ae = new Tuple<ElevationLayerVariables, ElevationLayerVariables?, int, bool, SerializableGridLayer?>(dl, null, 0, true, null);

                LayerAddDesignElevation.Execute(ae, _editor!.MapControl);
            }
        }

        void onClickCancel(object sender, RoutedEventArgs args)
        {
            _data!.BusyStatus.Cancel();
            _cancel = true;
            Close();
        }

        void onLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing keeps editor setup and cache loading to one run if Loaded fires again.
            Loaded -= onLoaded;
            _editor!.OnLoaded();

            PopulateFromCache(_balancing);
            _data!.CutFillRatio = _balancing.CompactionRatio;

            TrackFeature(TOOL_NAME, "Open", "Window", "Window");
        }

        void onClosing(object? sender, CancelEventArgs args)
        {
            _editor!.OnClosing();

            // Values go out as fixed-point strings, with three decimals for ratio and drain slope
            // and four for the slope-change limits.
            TrackFeature(TOOL_NAME, _cancel ? "Cancel" : "Close", "Window", "Window",
                         DateTime.UtcNow - _opened,
                         "CutFillRatio", _data!.CutFillRatio.ToString("F3"),
                         "DrainSlope", _data!.MinDrainSlopePercent.ToString("F3"),
                         "MaxSlopeChangePerCent", _data!.SlopeRateUpperChangePerCent.ToString("F4"),
                         "MaxSlopeChangeMeters", _data!.SlopeRateUpperDistanceMeters.ToString("F4"));
        }

        void onClosed(object? sender, EventArgs args)
        {
            _editor!.Clear();
            _data!.BusyStatus.Cancel();
        }

        void buttonCancelRun_Click(object sender, RoutedEventArgs e)
        {
            // Records telemetry only and cancels no work itself.
            TrackFeature(TOOL_NAME, "Cancel", "Design", "Window");
        }

        private void buttonSlopeChange_Click(object sender, RoutedEventArgs e)
        {
            var w = new WindowHelpWithSlopeChange
                    {
                        Owner = Window.GetWindow(this),
                        DataContext = _data
                    };

            var savedDistance = _data!.SlopeRateUpperDistanceMeters;
            var savedDeflection = _data!.SlopeRateUpperDeflection;

            _data.SlopeRateUpperDistanceMeters += 1; // trigger
            _data.SlopeRateUpperDistanceMeters = savedDistance;

            // ReSharper disable once AssignNullToNotNullAttribute
            var r = w.ShowDialog();
            // The help window edits the same _data, so any result other than true puts both
            // slope-change values back.
            if (r != true)
            {
                _data.SlopeRateUpperDistanceMeters = savedDistance;
                _data.SlopeRateUpperDeflection = savedDeflection;
            }
        }
    }
}
