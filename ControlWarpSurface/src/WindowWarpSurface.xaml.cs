/*
 * Code-behind for the warp dialog, bound to a SurfaceWarp through its DataContext and driving that
 * model's WarpSurfaceEditor. On load it restores the compaction ratio from cached balancing
 * options, and OK stores it back and marks the result. On close the editor applies or resets the
 * warp depending on that mark, and the cut-fill surface is deleted either way.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;

using System;
using System.Windows;
using System.Windows.Controls;


namespace ControlWarpSurface
{
	public partial class WindowWarpSurface : Window
	{
		/// <summary>
		/// Balancing options persisted through CacheUtil; only CompactionRatio is read and written
		/// here.
		/// </summary>
		DirtBalancingOptions _balancing = new DirtBalancingOptions();


		public WindowWarpSurface()
		{
			InitializeComponent();

			Loaded += onLoaded;
			Closed += onClosed;

		}


		/// <summary>
		/// Null when DataContext is not a SurfaceWarp; the handlers below dereference it without
		/// checking.
		/// </summary>
		SurfaceWarp _data { get { return DataContext as SurfaceWarp;  } }



		WarpSurfaceEditor _editor { get { return _data.Editor as WarpSurfaceEditor;  } }


		private void onLoaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribes first, so the cached ratio is restored only once even if Loaded fires
			// again.
			Loaded -= onLoaded;
			CacheUtil.PopulateFromCache(_balancing);
			_data.CompactionRatio = _balancing.CompactionRatio;
		}


		#region selection mode
		private void onSelectModeChecked(object sender, RoutedEventArgs args)
		{
			// A sender that matches none of the three buttons leaves the mode unchanged.
			var rb = sender as RadioButton;
			if (rb == buttonSelectBoundary)
			{
				_data.SelectionMode = SelectionMode.Boundary;
			}
			else if (rb == buttonSelectRegion)
			{
				_data.SelectionMode = SelectionMode.Region;
			}
			else if (rb == buttonSelectRegionPart)
			{
				_data.SelectionMode = SelectionMode.RegionPart;
			}
		}


		#endregion


		private bool _dialogResultOk;
		private void onClickOk(object sender, RoutedEventArgs args)
		{
			// Only OK sets this flag, so closing the window any other way is treated as cancel in
			// onClosed.
			_dialogResultOk = true;
			_balancing.CompactionRatio = _data.CompactionRatio;
			CacheUtil.SaveCachableValues(_balancing);
			Close();
		}

		private void onClickCancel(object sender, RoutedEventArgs args)
		{
			Close();
		}

		private void onClosed(object sender, EventArgs args)
		{
			// On cancel ResetWarpation gets true, while the in-dialog reset button passes false.
			if (_dialogResultOk) _editor.ApplyWarpation();
			else _editor.ResetWarpation(true);
			// Runs on every close path, after the apply or reset.
			_editor.DeleteCutFillSurface();
		}


		private void onApplyWarp(object sender, RoutedEventArgs args)
		{
			_editor.ApplyWarp();
		}

		private void onResetWarp(object sender, RoutedEventArgs args)
		{
			_editor.ResetWarpation(false);
		}


	}
}
