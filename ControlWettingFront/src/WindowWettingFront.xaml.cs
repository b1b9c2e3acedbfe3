/*
 * Code-behind for the wetting-front dialog, tying its lifetime to the layer's WettingFrontEditor.
 * Loading runs a calculation, closing stops further results from being applied, and once closed
 * the temporary map layer is removed. The editor is reached through the DataContext, which must be
 * a WettingFrontData whose Editor is a WettingFrontEditor. onClose can turn the last result into a
 * project elevation layer before closing.
 */
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using MapLib;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace ControlWettingFront
{
	/// <summary>
	/// Interaction logic for WindowWettingFront.xaml
	/// </summary>
	public partial class WindowWettingFront : Window
	{
		#region constructors

		public WindowWettingFront()
		{
			InitializeComponent();
			Loaded += (s, e) => _editor.Update();
			Closing += (s, e) => _editor.OnClosing();
			// Removes the temporary map layer; a result saved in onClose remains as its own
			// elevation layer.
			Closed += (s, e) => _editor.Clear();
		}

		#endregion

		#region properties

		private WettingFrontData _data
		{
			get { return DataContext as WettingFrontData; }
		}

		private WettingFrontEditor _editor
		{
			get { return (_data.Editor as WettingFrontEditor); }
		}

		#endregion

		#region event handling

		private void onClose(object sender, RoutedEventArgs args)
		{
			// add raster to data model
			if (_data.OutputSurfaceLayer)
			{
				var rasterStore = _data.ResultRasterStore;
				// No layer is added when no result has been stored.
				if (rasterStore != null)
				{
					// The display name shows the elevation with two decimals plus the current
					// length unit abbreviation; for example, 12.5 with ft gives "12.50ft Wetting
					// Front".
					var wettingRasterLayerVariables = new ElevationLayerVariables()
					{
						DataUnits = "METERS",
						GridLayer = new SerializableGridLayer()
						{
							Grid = rasterStore.GetGrid(),
							UtmNS = rasterStore.UTMNS,
							UtmZone = rasterStore.UTMZone,
							PixelSize = rasterStore.CellWidth,
							Origin = new Point(rasterStore.Envelope.X, rasterStore.Envelope.Y),
							NullValue = rasterStore.NullValue,
						},

						DisplayName = string.Format("{0:N2}{1} {2} Front", _data.WettingFrontElevation, Units.CurrentLengthUnitAbbreviation(), _data.Reversed ? "Snow?" : "Wetting"),
						SurfaceType = SurfaceType.WettingFrontSurface,
						SourceColorTableList = rasterStore.ColorTableList,
						SourceContinuousColorTable = rasterStore.ContinuousColorTable,
						ElevationBitmap = _data.ResultBitmap
					};

					// Only the first tuple item carries the new layer; the rest are passed as
					// null, 0, true and null.
					LayerAddDesignElevation.Execute(Tuple.Create(wettingRasterLayerVariables, (ElevationLayerVariables)null, 0, true, (SerializableGridLayer)null), _editor.MapControl);
				}
			}

			Close();
		}

		#endregion
	}
}
