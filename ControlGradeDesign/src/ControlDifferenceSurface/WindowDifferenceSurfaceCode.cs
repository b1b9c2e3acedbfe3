/*
 * A dialog that computes a cut/fill difference layer from design surfaces in List1 and original
 * surfaces in List2. It recalculates in the background whenever either list or the compaction
 * ratio changes, puts the result on the map and shows statistics. Clip buttons can null out cells
 * inside or outside a chosen difference range. A distance property shifts every List1 grid up or
 * down. One result layer reference is reused across recalculations. On OK that layer is made
 * permanent and the compaction ratio is cached; on cancel the height shift is undone and the layer
 * is deleted.
 */
using static CommonLib.HelperCode.Beeper;
using static MapLib.GridHelpers;
using static MapLib.ColorTablesLib;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System;
using System.ComponentModel;
using CommonWindows.HelperCode;
using Mapper;
using CommonLib.HelperCode;
using System.Threading.Tasks;
using System.Threading;
using MapLib;

namespace ControlDifferenceSurface {
	public partial class WindowDifferenceSurface : Window {

		/// <summary>
		/// Backing store for Data. The constructor always assigns it, using a fresh model when none
		/// is passed.
		/// </summary>
		public static readonly DependencyProperty dataProperty = DependencyProperty.Register("Data", typeof(WindowDifferenceSurfaceModel), typeof(WindowDifferenceSurface), new PropertyMetadata(null));

		/// <summary>
		/// Set in onClosing. A calculation that finishes after this point discards its result
		/// instead of adding it to the map.
		/// </summary>
		public bool IsClosing {
			get; set;
		}

		public bool List1HasItemsSelected {
			get { return (bool)GetValue(List1HasItemsSelectedProperty); }
			set { SetValue(List1HasItemsSelectedProperty, value); }
		}
		public static readonly DependencyProperty List1HasItemsSelectedProperty =
			DependencyProperty.Register("List1HasItemsSelected", typeof(bool), typeof(WindowDifferenceSurface), new PropertyMetadata(false));

		public bool List2HasItemsSelected {
			get { return (bool)GetValue(List2HasItemsSelectedProperty); }
			set { SetValue(List2HasItemsSelectedProperty, value); }
		}
		public static readonly DependencyProperty List2HasItemsSelectedProperty =
			DependencyProperty.Register("List2HasItemsSelected", typeof(bool), typeof(WindowDifferenceSurface), new PropertyMetadata(false));

		#region AlterDesignSurfaceHeight DependencyProperty

		public bool AlterDesignSurfaceHeight
		{
			get { return (bool)GetValue(AlterDesignSurfaceHeightProperty); }
			set { SetValue(AlterDesignSurfaceHeightProperty, value); }
		}

		public static readonly DependencyProperty AlterDesignSurfaceHeightProperty =
			DependencyProperty.Register("AlterDesignSurfaceHeight", typeof(bool), typeof(WindowDifferenceSurface), 
				new FrameworkPropertyMetadata(false, OnAlterDesignSurfaceHeightPropertyChanged));

		/// <summary>
		/// Turning the option off resets the distance to 0. Through the distance callback, this
		/// shifts the grids back by the current offset, e.g. from 0.5 to 0 applies -0.5.
		/// </summary>
		public static void OnAlterDesignSurfaceHeightPropertyChanged(DependencyObject d, 
			DependencyPropertyChangedEventArgs e)
		{
			var newValue = (bool)e.NewValue;
			if (!newValue) {
				((WindowDifferenceSurface)d).AlterDesignSurfaceDistance = 0.0;
            }
		}

		#endregion AlterDesignSurfaceHeight DependencyProperty

		#region KeepAlteredDesignSurface DependencyProperty

		public bool KeepAlteredDesignSurface
		{
			get { return (bool)GetValue(KeepAlteredDesignSurfaceProperty); }
			set { SetValue(KeepAlteredDesignSurfaceProperty, value); }
		}

		public static readonly DependencyProperty KeepAlteredDesignSurfaceProperty =
			DependencyProperty.Register("KeepAlteredDesignSurface", typeof(bool), typeof(WindowDifferenceSurface),
				new FrameworkPropertyMetadata(true, OnKeepAlteredDesignSurfacePropertyChanged));

		public static void OnKeepAlteredDesignSurfacePropertyChanged(DependencyObject d,
			DependencyPropertyChangedEventArgs e)
		{
		}

		#endregion KeepAlteredDesignSurface DependencyProperty

		#region AlterDesignSurfaceDistance DependencyProperty

		public double AlterDesignSurfaceDistance
		{
			get { return (double)GetValue(AlterDesignSurfaceDistanceProperty); }
			set { SetValue(AlterDesignSurfaceDistanceProperty, value); }
		}

		public static readonly DependencyProperty AlterDesignSurfaceDistanceProperty =
			DependencyProperty.Register("AlterDesignSurfaceDistance", typeof(double), typeof(WindowDifferenceSurface),
				new FrameworkPropertyMetadata(0.0, OnAlterDesignSurfaceDistancePropertyChanged));

		/// <summary>
		/// Only the change is applied, so offsets accumulate on the grids: going 0 → 0.3 → 0.5 adds
		/// 0.3 and then 0.2. Each change also triggers a recalculation.
		/// </summary>
		public static void OnAlterDesignSurfaceDistancePropertyChanged(DependencyObject d,
			DependencyPropertyChangedEventArgs e)
		{
			var oldValue = (double)e.OldValue;
			var newValue = (double)e.NewValue;
			
			var diffInMeters = newValue - oldValue;
			((WindowDifferenceSurface)d).applyDesignHeightDifference(diffInMeters);
		}

		#endregion AlterDesignSurfaceDistance DependencyProperty

		private bool _dialogResultOk;
		private ElevationLayerVariables _existingDifferenceLayer;
		/// <summary>
		/// Chosen by the clip buttons and read once at the start of each calculation.
		/// </summary>
		private RangeClipMode _currentRangeClipMode = RangeClipMode.NoClip;

		/// <summary>
		/// Loaded from the cache on load and saved on OK; only CompactionRatio is used here.
		/// </summary>
		private readonly DirtBalancingOptions _balancing = new DirtBalancingOptions();

		public WindowDifferenceSurface() : this(null) {
		}

		public WindowDifferenceSurface(WindowDifferenceSurfaceModel data) {
			Data = data ?? new WindowDifferenceSurfaceModel();
			InitializeComponent();
			Loaded += onLoaded;
			Closing += onClosing;
			Closed += onClosed;

			// Only this model instance is subscribed; assigning a different Data later is not
			// hooked up.
			Data.PropertyChanged += onDataChanged;
		}

		public WindowDifferenceSurfaceModel Data {
			get { return (WindowDifferenceSurfaceModel)GetValue(dataProperty); }

			set { SetValue(dataProperty, value); }
		}

		private void onRemoveSelectedList1(object sender, RoutedEventArgs args) {
			var list = listboxList1.SelectedItems.Cast<ElevationLayerVariables>().ToList();
			Data.RemoveFromList1(list);
		}

		private void onClearList1(object sender, RoutedEventArgs args) {
			Data.ClearList1();
		}

		private void onRemoveSelectedList2(object sender, RoutedEventArgs args) {
			var list = listboxList2.SelectedItems.Cast<ElevationLayerVariables>().ToList();
			Data.RemoveFromList2(list);
		}

		private void onClearList2(object sender, RoutedEventArgs args) {
			Data.ClearList2();
		}

		private void onDragEnterList1(object sender, DragEventArgs args) {
			if (ParseArgs(args.Data).Any()) {
				args.Effects = DragDropEffects.Move;
				return;
			}
			args.Effects = DragDropEffects.None;
		}

		private void onDragEnterList2(object sender, DragEventArgs args) {
			if (ParseArgs(args.Data).Any()) {
				args.Effects = DragDropEffects.Move;
				return;
			}
			args.Effects = DragDropEffects.None;
		}

		/// <summary>
		/// Reads only the first data format. A List&lt;object&gt; is cast lazily, so an element of
		/// another type throws only when the result is enumerated. Data of neither shape yields an
		/// empty sequence.
		/// </summary>
		public IEnumerable<ElevationLayerVariables> ParseArgs(IDataObject dataObject) {
			var list = dataObject.GetData(dataObject.GetFormats()[0]) as List<object>;
			if (list != null) {
				return list.Cast<ElevationLayerVariables>();
			}

			var single = dataObject.GetData(dataObject.GetFormats()[0]) as ElevationLayerVariables;
			if (single != null) {
				return new[] { single };
			}

			return Array.Empty<ElevationLayerVariables>();
		}

		private void onDropInList1(object sender, DragEventArgs args) {
			// Beeps when no dragged layer was newly added, for example when all were already
			// present.
			var draggedLayers = ParseArgs(args.Data);

			if (!onDropInList1(draggedLayers)) {
				Beep(470, 100);
            }
		}

		/// <summary>
		/// The result is true if at least one AddToList1 call succeeded, because each result is
		/// OR-ed in.
		/// </summary>
		private bool onDropInList1(IEnumerable<ElevationLayerVariables> layers) {
			bool retVal = false;
			foreach (var layer in layers) {
				var canAdd = layer.SurfaceType == SurfaceType.DesignSurface;
				if (Data.RestrictList1ToDesignSurfaces && canAdd) {
					onDropInList2(new[] { layer });
				}
				retVal |= Data.AddToList1(layer);
			}
			return retVal;
		}

		private void onDropInList2(object sender, DragEventArgs args) {
			var draggedLayers = ParseArgs(args.Data);

			if (!onDropInList2(draggedLayers)) {
				Beep(470, 100);
            }
		}

		private bool onDropInList2(IEnumerable<ElevationLayerVariables> layers) {
			bool retVal = false;
			foreach (var layer in layers) {
				var canAdd = layer.SurfaceType == SurfaceType.OriginalSurface;
				if (Data.RestrictList2ToOriginalSurfaces && canAdd) {
					onDropInList1(new[] { layer });
				}
				retVal |= Data.AddToList2(layer);
			}
			return retVal;
		}

		/// <summary>
		/// List and ratio changes start a recalculation that is not awaited. Range value changes do
		/// not, so new clip bounds take effect only when a clip button is pressed.
		/// </summary>
		private void onDataChanged(object sender, PropertyChangedEventArgs args) {
			switch (args.PropertyName) {
				case nameof(WindowDifferenceSurfaceModel.List1):
				case nameof(WindowDifferenceSurfaceModel.List2):
				case nameof(WindowDifferenceSurfaceModel.CompactionRatio):
					calculateDifferencesAsync(Data.CompactionRatio);
					break;
				case nameof(WindowDifferenceSurfaceModel.DiffLowerValue):
				case nameof(WindowDifferenceSurfaceModel.DiffHigherValue):
					break;
			}
		}

		/// <summary>
		/// Copies both lists before starting, so edits made while the calculation runs do not
		/// affect it. An empty list on either side clears the result and the statistics.
		/// </summary>
		private async Task calculateDifferencesAsync(double compactionRatio, CancellationToken cancellationToken = default(CancellationToken)) {
			var rangeClipMode = _currentRangeClipMode;
			if (Data.List1.Count == 0 || Data.List2.Count == 0) {
				deleteResultLayer();
				showStatistics(null);
				return;
			}

			SerializableGridLayer clippedSources = null;
			var designSurfaces = new List<ElevationLayerVariables>(Data.List1);
			var originalSurfaces = new List<ElevationLayerVariables>(Data.List2);
			ElevationLayerVariables differenceSurface = null;

			using (Data.BusyStatus.Start(message: "Calculating difference")) {
				// The heavy grid work runs on the thread pool, and clippedSources is filled
				// through the captured out variable. The code after the await runs back on the
				// caller's context and touches the map.
				differenceSurface = await Task.Run(() => ElevationLayerVariables.CreateDifferenceLayer(designSurfaces, originalSurfaces, out clippedSources));
				cancellationToken.ThrowIfCancellationRequested();
				if (IsClosing) {
					differenceSurface = null;
				}

				if (differenceSurface == null) {
					deleteResultLayer();
					showStatistics(null);
					return;
				}

				Data.DiffMinimum = differenceSurface.GridLayer.Stats.Minimum;
				Data.DiffMaximum = differenceSurface.GridLayer.Stats.Maximum;

				differenceSurface.SourceColorTableList = MapLib.ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(Data.DiffMaximum, 10);
				cancellationToken.ThrowIfCancellationRequested();

				differenceSurface.SourceContinuousColorTable = MapLib.ColorTablesLib.CreateContinuousColorTablesFromColorTableList(Data.DiffMinimum, Data.DiffMaximum, differenceSurface.SourceColorTableList);
				cancellationToken.ThrowIfCancellationRequested();

				// The clip step is skipped when the bounds still equal the fresh min and max,
				// since no cell lies outside them. Example: a min of -2 and max of 3 with bounds
				// -2 and 3 leaves the grid unchanged.
				if (rangeClipMode != RangeClipMode.NoClip) {
					var diffLowerHigherHavenotChanged = (Data.DiffLowerValue == Data.DiffMinimum) && (Data.DiffHigherValue == differenceSurface.GridLayer.Stats.Maximum);
					if (!diffLowerHigherHavenotChanged) {
						var grid = differenceSurface.GridLayer.Grid;
						var nullValue = differenceSurface.GridLayer.NullValue;
						// The layer's NullValue is passed to the range helper, and the grid it
						// returns replaces the layer's grid.
						if (rangeClipMode == RangeClipMode.ClipExternal) {
							grid = ReplaceIfValueIsOutsideRange(grid, Data.DiffLowerValue, Data.DiffHigherValue, nullValue, nullValue);
						}
						if (rangeClipMode == RangeClipMode.ClipInternal) {
							grid = ReplaceIfValueIsWithinRange(grid, Data.DiffLowerValue, Data.DiffHigherValue, nullValue, nullValue);
						}
						cancellationToken.ThrowIfCancellationRequested();
						differenceSurface.GridLayer.Grid = grid;
					}
				}

				differenceSurface.DisplayName = "Cut/Fill Surface";
				differenceSurface.IsTemporaryLayer = true;

				// The first run passes a null existing layer. Later runs pass the kept reference
				// so the command can work with the layer already on the map.
				Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer> args = new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(differenceSurface, _existingDifferenceLayer, 0, true, null);
				LayerAddDesignElevation.Execute(args, Data.MapControl);

				// Only the first result is remembered. Later results are handed to the command
				// alongside it, but the reference is not updated to them.
				if (_existingDifferenceLayer == null) {
					_existingDifferenceLayer = differenceSurface;
				}

				// Statistics need one design surface, so several are merged; a single one is used
				// as is. The original side is rebuilt from the clipped sources in meters.
				var designSurface = designSurfaces.Count == 1 ? designSurfaces[0] : ElevationLayerVariables.CombineSurfaces(designSurfaces);
				var originalSurface = new ElevationLayerVariables(false, 100, clippedSources) { DataUnits = "METERS" };
				var stats = ElevationLayerVariables.GetStatisticsText(differenceSurface, designSurface, originalSurface, compactionRatio, default(double?), null, true);
				showStatistics(stats);
			}
		}

		private void showStatistics(string stats) {
			Data.Statistics = stats;
		}

		/// <summary>
		/// Removes the layer from Data.ElevationLayers through the delete command, then clears the
		/// reference so the next result is added as a new layer.
		/// </summary>
		private void deleteResultLayer() {
			if (_existingDifferenceLayer == null) {
				return;
			}
			var layers = new List<LayerVariables>() { _existingDifferenceLayer };
			var args = Tuple.Create(Data.ElevationLayers, layers);
			LayersDelete.Execute(args, Data.MapControl);
			_existingDifferenceLayer = null;
		}

		private void onOk(object sender, RoutedEventArgs args) {
			_dialogResultOk = true;
			Close();
		}

		private void onCancel(object sender, RoutedEventArgs args) {
			Close();
		}

		/// <summary>
		/// The handler unhooks itself so the cache is read only once. Assigning the cached ratio
		/// can then start the first calculation through onDataChanged.
		/// </summary>
		private void onLoaded(object sender, RoutedEventArgs e) {
			Loaded -= onLoaded;
			CacheUtil.PopulateFromCache(_balancing);
			Data.CompactionRatio = _balancing.CompactionRatio;
		}

		private void onClosing(object sender, CancelEventArgs e) {
			IsClosing = true;
		}

		/// <summary>
		/// On OK, the reference is cleared before the distance is reset to 0. The reset starts a
		/// recalculation, which ends in deleteResultLayer because IsClosing is set, and with a null
		/// reference the now permanent layer is left in place. On cancel, the result layer is
		/// deleted right after the reset, so the later recalculation has nothing left to delete.
		/// </summary>
		private void onClosed(object sender, EventArgs args) {
			if (_dialogResultOk) {
				if (_existingDifferenceLayer != null) {
					_balancing.CompactionRatio = Data.CompactionRatio;
					CacheUtil.SaveCachableValues(_balancing);
					_existingDifferenceLayer.IsTemporaryLayer = false;
				}

				if (!KeepAlteredDesignSurface) {
					_existingDifferenceLayer = null;
					AlterDesignSurfaceDistance = 0.0;
				}
			} else {
				if (AlterDesignSurfaceDistance != 0.0) {
					AlterDesignSurfaceDistance = 0.0;
				}
				deleteResultLayer();
			}
		}

		private void listboxList1_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			List1HasItemsSelected = listboxList1.SelectedItems.Count > 0;
        }

		private void listboxList2_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			List2HasItemsSelected = listboxList2.SelectedItems.Count > 0;
        }

		/// <summary>
		/// Adds the change to every cell of each List1 grid, passing the layer's NullValue along.
		/// Example: moving the distance from 0 to 0.25 raises each surface by 0.25 m, and the
		/// difference is then recomputed.
		/// </summary>
		private void applyDesignHeightDifference(double differenceInMeters) {
			foreach (var layer in Data.List1) {
				layer.GridLayer.Grid = AddValueToGrid(layer.GridLayer.Grid, layer.GridLayer.NullValue, differenceInMeters);
            }

			calculateDifferencesAsync(Data.CompactionRatio);
		}

		/// <summary>
		/// The mode is set first, because calculateDifferencesAsync takes its snapshot of the mode
		/// as it starts.
		/// </summary>
		private async void buttonClipInside_Click(object sender, RoutedEventArgs e) {
			_currentRangeClipMode = RangeClipMode.ClipInternal;
			await calculateDifferencesAsync(Data.CompactionRatio);
		}
		
		private async void buttonClipOutside_Click(object sender, RoutedEventArgs e) {
			_currentRangeClipMode = RangeClipMode.ClipExternal;
			await calculateDifferencesAsync(Data.CompactionRatio);
		}
		
		private async void buttonClipNone_Click(object sender, RoutedEventArgs e) {
			_currentRangeClipMode = RangeClipMode.NoClip;
			await calculateDifferencesAsync(Data.CompactionRatio);
		}

		/// <summary>
		/// Removes the clicked row's layer from List1 if it is there, otherwise from List2, and
		/// never from both.
		/// </summary>
		private void onRemove(object sender, RoutedEventArgs e) {
			var fe = sender as FrameworkElement;
			if (fe != null) {
				var layer = fe.DataContext as ElevationLayerVariables;
				if (layer != null) {
					if (Data.List1.Contains(layer)) {
						Data.List1.Remove(layer);
						return;
					}
					if (Data.List2.Contains(layer)) {
						Data.List2.Remove(layer);
						return;
					}
				}
			}
		}
	}
}
