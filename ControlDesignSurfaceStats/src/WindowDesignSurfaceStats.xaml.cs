/*
 * Dialog bound to a DesignSurfaceStatistics layer that seeds the layer's compaction ratio from
 * cached dirt-balancing options. It writes the ratio back on close only when statistics exist, and
 * copies the statistics text to the clipboard.
 */
using System.Windows;

using CommonWindows.HelperCode;
using CommonLib.HelperCode;

namespace ControlDesignSurfaceStats
{
	public partial class WindowDesignSurfaceStats : Window
	{
		private DirtBalancingOptions _balancing = new DirtBalancingOptions();

		public WindowDesignSurfaceStats()
		{
			InitializeComponent();
			this.Loaded += onLoaded;
		}

		private DesignSurfaceStatistics _data => DataContext as DesignSurfaceStatistics;

		private void onLoaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribing makes the cache read happen on the first load only.
			this.Loaded -= onLoaded;

			CacheUtil.PopulateFromCache(_balancing);
			_data.CompactionRatio = _balancing.CompactionRatio;
		}

		private void onClickClose(object sender, RoutedEventArgs args)
		{
			if (_data.Statistics != null)
			{
				_balancing.CompactionRatio = _data.CompactionRatio;
				CacheUtil.SaveCachableValues(_balancing);
			}
			Close();
		}

		private void onClickCopyToClipBoard(object sender, RoutedEventArgs e)
		{
			Clipboard.SetDataObject(textBoxDesignStats.Text);
			Beeper.Beep(800, 200);
		}
	}
}
