/*
 * Window for the haul analysis. On first load it restores the cached balancing options and copies
 * their compaction ratio into the data. It then restores the data's own cached values and
 * recalculates through the editor. The close button saves both back and commits the preview layer.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using System.Windows;
using System.Windows.Controls;

namespace ControlOverlays.HaulsTool
{
    /// <summary>
    /// Interaction logic for WindowAnalyzeHauls.xaml
    /// </summary>
    public partial class WindowAnalyzeHauls : Window
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(AnalyzeHaulsData), typeof(WindowAnalyzeHauls), new PropertyMetadata(null));

        public AnalyzeHaulsData Data
        {
            get { return (AnalyzeHaulsData)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Null when Data is null or its Editor is not an AnalyzeHaulsEditor.
        /// </summary>
        public AnalyzeHaulsEditor _editor => Data?.Editor as AnalyzeHaulsEditor;

        readonly DirtBalancingOptions _balancing = new DirtBalancingOptions();

		public WindowAnalyzeHauls()
        {
            InitializeComponent();
            Loaded += onLoaded;
        }

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the restore and recalculation run only on the first Loaded
            // event.
            Loaded -= onLoaded;
            CacheUtil.PopulateFromCache(_balancing);
            Data.CompactionRatio = _balancing.CompactionRatio;
            CacheUtil.PopulateFromCache(Data);

            _editor?.Update();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // Copying the ratio back keeps the balancing options in step with the value the user
            // left here.
            _balancing.CompactionRatio = Data.CompactionRatio;
            CacheUtil.SaveCachableValues(_balancing);
            CacheUtil.SaveCachableValues(Data);
            _editor?.OnCommit();
            Close();
        }

    }
}
