/*
 * Code-behind for the offset settings window, bound to a PolylineOffsetData whose Editor is a
 * PolylineOffsetEditor. Loading fills the cached settings and runs the first offset, and Apply
 * reruns it. OK keeps the temporary overlays and saves the settings, while Cancel removes them.
 * Every close stops the editor through the Closing handler and clears its drawing layer once the
 * window has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using System.Windows;
using System.Windows.Input;

using CommonLib.HelperCode;

using ControlOverlays.Models;

namespace ControlPolylineOffset
{
	/// <summary>
	/// Interaction logic for WindowPolylineOffset.xaml
	/// </summary>
	public partial class WindowPolylineOffset : Window
	{
		public WindowPolylineOffset()
		{
			InitializeComponent();

			this.Loaded += onLoaded;
			this.Closing += onClosing;
			this.Closed += onClosed;
		}

		#region --------------------------------------------------------------------------------------

		private PolylineOffsetData _data
		{
			get { return this.DataContext as PolylineOffsetData; }
		}

		private PolylineOffsetEditor _editor
		{
			get { return _data.Editor as PolylineOffsetEditor; }
		}

		#endregion

		#region Event Handlers -----------------------------------------------------------------------------------

		private void onClosing (object sender, CancelEventArgs args)
		{
			// Runs on every close, including the title bar, so a pending worker result is
			// discarded even when neither OK nor Cancel was pressed.
			_editor.OnClosing();
		}

		private void onLoaded (object sender, EventArgs args)
		{
			//Populate any cachable values
			CacheUtil.PopulateFromCache<PolylineOffsetData>(_data);

			FocusManager.SetIsFocusScope(gridMainContent, true);

			// Runs after the cache fill so that the first offset uses the restored settings.
			_editor.Update();
		}

		private void onApply (object sender, RoutedEventArgs args)
		{
			_editor.Update();
		}

		private void onOk (object sender, RoutedEventArgs args)
		{
			// Stopped before the flags are cleared, so a still-running worker cannot insert
			// another temporary overlay afterward.
			_editor.OnClosing();

			// Keep any layers that are labeled temporary
			foreach(var layer in _data.ProjVars.OverlayLayers)
            {
				// Clears the flag on every temporary overlay in the project, not only on this
				// window's result.
				if(layer.IsTemporaryLayer)
					layer.IsTemporaryLayer = false;
            }

			CacheUtil.SaveCachableValues<PolylineOffsetData>(_data);

			this.Close();
		}

		private void onCancel (object sender, RoutedEventArgs args)
		{
			// ToList copies the matches first, because removing from OverlayLayers while
			// enumerating it directly would invalidate the enumeration.
			foreach (var layer in _data.ProjVars.OverlayLayers.Where(l => l.IsTemporaryLayer).ToList())
			{
				if (layer.IsTemporaryLayer)
				{
					_data.ProjVars.OverlayLayers.Remove(layer);
				}
			}

			_editor.OnClosing();
			this.Close();
		}

		private void onClosed (object sender, EventArgs args)
		{
			// Removes the editor's drawing layer from the map after the window is gone.
			_editor.Clear();
		}

		#endregion
	}
}
