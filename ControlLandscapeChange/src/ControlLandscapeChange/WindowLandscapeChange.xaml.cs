/*
 * Dialog for one landscape-change layer: loading starts the editor's computation, closing cancels
 * it, and after the window has closed the temporary map layer is removed. The close handler can
 * first save the computed grid as a new overlay elevation layer. It expects its DataContext to be
 * the LandscapeChangeData whose Editor is a LandscapeChangeEditor, as CreateControlWindow sets it.
 */
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;
using System;

namespace ControlLandscapeChange
{
	/// <summary>
	/// Interaction logic for WindowLandscapeChange.xaml
	/// </summary>
	public partial class WindowLandscapeChange : Window
	{
		public WindowLandscapeChange()
		{
			InitializeComponent();
			Loaded += onLoaded;
			Closing += onClosing;
			Closed += onClosed;
		}

		private LandscapeChangeData _data => DataContext as LandscapeChangeData;
		private LandscapeChangeEditor _editor => _data.Editor as LandscapeChangeEditor;

		private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
		{
			_editor.OnClosing();
		}

		private void onClose(object sender, RoutedEventArgs args)
		{
			// Nothing is added while ResultRasterStore is still null, before a run has published;
			// the new layer copies the result's grid, georeferencing, colour tables and bitmap.
			if (_data.OutputSurfaceLayer)
			{
				var output = _data.ResultRasterStore;
				if (output != null)
				{
					var newLayer = new ElevationLayerVariables()
					{
						DataUnits = "METERS",
						GridLayer = new SerializableGridLayer()
						{
							Grid = output.GetGrid(),
							UtmNS = output.UTMNS,
							UtmZone = output.UTMZone,
							PixelSize = output.CellWidth,
							Origin = new System.Windows.Point(output.Envelope.X, output.Envelope.Y),
							NullValue = output.NullValue,
						},
						DisplayName = "Landscape change",
						SurfaceType = SurfaceType.OverlaySurface,
						SourceColorTableList = output.ColorTableList,
						SourceContinuousColorTable = output.ContinuousColorTable,
						ElevationBitmap = _data.ResultBitmap
					};

					Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer> tuple;
					tuple = new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>
							(newLayer, null, 0, true, null);
					LayerAddDesignElevation.Execute(tuple, _editor.MapControl);
				}
			}

			Close();
		}

		private void onLoaded(object sender, EventArgs args)
		{
			_editor.Update();
		}

		private void onClosed(object sender, EventArgs args)
		{
			_editor.Clear();
		}

		private void onApply(object sender, RoutedEventArgs args)
		{
		}
	}
}
