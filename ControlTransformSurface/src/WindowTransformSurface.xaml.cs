/*
 * Code-behind for the dialog that edits the SurfaceTransform held in its DataContext. It loads the
 * cached compaction ratio on first load, maps the three selection buttons onto SelectionMode, and
 * saves the ratio only when OK is pressed. On any close it applies or resets the transformation
 * through the transform's editor and then deletes the cut-fill surface.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays;

namespace ControlTransformSurface
{
	public partial class WindowTransformSurface : Window
	{
		public WindowTransformSurface()
		{
			InitializeComponent();
			Loaded += onLoaded;
			Closed += onClosed;
		}

		private SurfaceTransform _data { get { return DataContext as SurfaceTransform; } }
		/// <summary>
		/// Both are looked up on every access, so DataContext must hold a SurfaceTransform whose
		/// Editor is a TransformSurfaceEditor, or the handlers fail.
		/// </summary>
		private TransformSurfaceEditor _editor { get { return _data.Editor as TransformSurfaceEditor; } }

		private void onLoaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribing makes the cache load happen only on the first Loaded.
			Loaded -= onLoaded;
            CacheUtil.PopulateFromCache(_balancing);
            _data.CompactionRatio = _balancing.CompactionRatio;
        }

		private void onSelectModeChecked(object sender, RoutedEventArgs args)
		{
			if (sender == buttonSelectBoundary)
			{
				_data.SelectionMode = SelectionMode.Boundary;
            }
            else if (sender == buttonSelectRegion)
			{
				_data.SelectionMode = SelectionMode.Region;
			}
			else if (sender == buttonSelectRegionPart)
			{
				_data.SelectionMode = SelectionMode.RegionPart;
			}
		}

		private void onClickOk(object sender, RoutedEventArgs args)
		{
			// The flag must be set before Close, because onClosed reads it to choose between apply
			// and reset.
			_dialogResultOk = true;
            _balancing.CompactionRatio=_data.CompactionRatio;
            CacheUtil.SaveCachableValues(_balancing);
            Close();
		}

		private void onClickCancel(object sender, RoutedEventArgs args)
		{
			Close();
		}

        private DirtBalancingOptions _balancing= new DirtBalancingOptions();

        private void onClosed(object sender, System.EventArgs args)
		{
			// Closing by any route other than OK, including the window's close button, resets the
			// transformation.
			if (!_dialogResultOk)
			{
				_editor.ResetTransformation(true);
			}
			else
			{
				_editor.ApplyTransformation();
			}
			_editor.DeleteCutFillSurface();
        }

        private void onApplyTransform(object sender, RoutedEventArgs args)
		{
			_editor.ApplyTransform();
		}

		private void onResetTransform(object sender, RoutedEventArgs args)
		{
			_editor.ResetTransformation(false);
		}
		private bool _dialogResultOk;
	}
}
