/*
 * Keeps a list of imported boundary files and turns whichever rows are selected in its grid into a
 * flat list of point rings. The add button opens a file chooser. Each chosen KML/KMZ or multiplane
 * text file is imported through BoundaryImportHelpers using the control's UTM zone and hemisphere,
 * then added to Data as a (filename, result) pair. Each selection change updates SelectedData and
 * then rebuilds BoundaryStore, reprojecting any result whose zone or hemisphere differs from the
 * control's. Clear resets the zone, data, selection and store; the constructor runs it before
 * setting DataContext.
 */
using CommonLib.HelperCode.IO;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VectorStructures.Boundaries;
using VectorStructures.Helpers;

namespace ControlGradeDesign.UserControls
{
    /// <summary>
    /// Interaction logic for BoundaryList.xaml
    /// </summary>
    public partial class BoundaryList : UserControl
    {
        public BoundaryList()
        {
            InitializeComponent();
            // Clear runs here so that Data and SelectedData are new collections for this instance.
            // The registered default of DataProperty is one collection object shared by every
            // BoundaryList, and SelectedData would otherwise still be null when the first
            // selection change arrives.
            Clear();

            DataContext = this;
        }

        private void dataGridBoundaryItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Removed rows are dropped before added ones are appended, so SelectedData matches the
            // grid's selection, in the order rows were selected rather than their order in Data.
            foreach (Tuple<string, BoundaryImportResult> item in e.RemovedItems) if (SelectedData.Contains(item)) SelectedData.Remove(item);
            foreach (Tuple<string, BoundaryImportResult> item in e.AddedItems) SelectedData.Add(item);

            // The rebuild also runs when every row is deselected, which leaves BoundaryStore as an
            // empty list rather than null.
            convertSelectedDataToBoundaries();
        }

        private void buttonAddBoundary_Click(object sender, RoutedEventArgs e)
        {
            chooseBoundariesToImport();
        }

        #region Dependency properties...
        /// <summary>
        /// Utm zone...
        /// </summary>
        public int UtmZone
        {
            get { return (int)GetValue(UtmZoneProperty); }
            set { SetValue(UtmZoneProperty, value); }
        }
        /// <summary>
        /// Default -1; any value of zero or below counts as "no zone known", and imports made then
        /// store a null result instead of boundaries.
        /// </summary>
        public static readonly DependencyProperty UtmZoneProperty =
            DependencyProperty.Register("UtmZone", typeof(int), typeof(BoundaryList), new FrameworkPropertyMetadata(-1, OnUtmZonePropertyChanged));

        public static void OnUtmZonePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Utm north/south...
        /// </summary>
        public string UtmNs
        {
            get { return (string)GetValue(UtmNsProperty); }
            set { SetValue(UtmNsProperty, value); }
        }
        /// <summary>
        /// Compared by plain string equality with each result's UtmNS in
        /// convertSelectedDataToBoundaries, so a difference in letter case also triggers
        /// reprojection.
        /// </summary>
        public static readonly DependencyProperty UtmNsProperty =
            DependencyProperty.Register("UtmNs", typeof(string), typeof(BoundaryList), new FrameworkPropertyMetadata("", OnUtmNsPropertyChanged));

        public static void OnUtmNsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Datastore...
        /// </summary>
        public ObservableCollection<Tuple<string,BoundaryImportResult>> Data
        {
            get { return (ObservableCollection<Tuple<string, BoundaryImportResult>>)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(ObservableCollection<Tuple<string, BoundaryImportResult>>), typeof(BoundaryList), new PropertyMetadata(new ObservableCollection<Tuple<string, BoundaryImportResult>>()));

        /// <summary>
        /// Currently selected data...
        /// </summary>
        public List<Tuple<string, BoundaryImportResult>> SelectedData { get; set; }

        /// <summary>
        /// Property to store boundaries for survey design creation/modification in survey design maker...
        /// </summary>
        public List<List<Point>> BoundaryStore
        {
            get { return (List<List<Point>>)GetValue(BoundaryStoreProperty); }
            set { SetValue(BoundaryStoreProperty, value); }
        }
        /// <summary>
        /// Null after Clear and until the first selection change; each rebuild then assigns a new
        /// list rather than changing the old one.
        /// </summary>
        public static readonly DependencyProperty BoundaryStoreProperty =
            DependencyProperty.Register("BoundaryStore", typeof(List<List<Point>>), typeof(BoundaryList), new FrameworkPropertyMetadata(null, OnBoundaryStorePropertyChanged));

        public static void OnBoundaryStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion Dependency properties...

        private void chooseBoundariesToImport()
        {
            // Choose a kml/kmz/multiplane file
            string[] names = FileIoHelpers.GetFilenamesToOpen("*.kml", "KML or KMZ files(*.kml. *.kmz)|*.kml;*.kmz|Multiplane files(*.txt)|*.txt");
            if (names != null)
            {
                foreach (string fn in names)
                {
                    if (System.IO.File.Exists(fn))
                    {
                        // The extension is upper-cased so ".kml" and ".KML" both match; ".PCTV" is
                        // accepted but does nothing, and any other extension is skipped without a
                        // message, as are names of files that no longer exist.
                        switch (System.IO.Path.GetExtension(fn).ToUpperInvariant())
                        {
                            case ".PCTV":
                                break;
                            case ".TXT":
                                importBoundaryMultiplane(fn);
                                break;
                            case ".KMZ":
                            case ".KML":
                                importBoundaryKmlKmz(fn);
                                break;
                        }
                    }
                }
            }
        }

        private void importBoundaryKmlKmz(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                // The duplicate check compares full paths without regard to case, so the same file
                // chosen again under different letter case is refused with a message and nothing
                // is added.
                if (Data.Count > 0 && Data.Where((b => b.Item1.ToUpperInvariant() == filename.ToUpperInvariant())).Count() > 0)
                {
                    MessageBox.Show("You already have this file in your list." + System.Environment.NewLine + System.Environment.NewLine + filename, "No need to open this one again.");
                }
                else
                {
                    // Without a UTM zone the file is listed with a null import result; such an
                    // entry adds no boundaries when selected in convertSelectedDataToBoundaries.
                    if (UtmZone <= 0)
                    {
                        Data.Add(Tuple.Create<string, BoundaryImportResult>(filename, null));
                    }
                    else
                    { 
                        // An import that reports an error message, or succeeds with zero
                        // boundaries, is shown to the user and not added; only imports with at
                        // least one boundary reach Data.
                        var boundaries = BoundaryImportHelpers.ImportBoundariesAsKmx(filename, UtmZone, UtmNs);
                        if (!string.IsNullOrEmpty(boundaries.ErrorMessage))
                        {
                            System.Windows.MessageBox.Show(boundaries.ErrorMessage, "Problem with kml/kmx import");
                        }
                        else if (boundaries.Boundaries.Count <= 0)
                        {
                            System.Windows.MessageBox.Show("There did not appear to be any boundaries in this file?", "Problem with kml/kmx import");
                        }
                        else
                        {
                            Data.Add(Tuple.Create<string, BoundaryImportResult>(filename, boundaries));
                        }
                    }
                }
            }
        }

        private void importBoundaryMultiplane(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                // Follows the same rules as importBoundaryKmlKmz: a case-insensitive duplicate
                // path is refused, and with no zone set the file is listed with a null result.
                if (Data.Count > 0 && Data.Where((b => b.Item1.ToUpperInvariant() == filename.ToUpperInvariant())).Count() > 0)
                {
                    MessageBox.Show("You already have this file in your list." + System.Environment.NewLine + System.Environment.NewLine + filename, "No need to open this one again.");
                }
                else
                {
                    if (UtmZone <= 0)
                    {
                        Data.Add(Tuple.Create<string, BoundaryImportResult>(filename, null));
                    }
                    else
                    {
                        // Error and empty results are reported and discarded exactly as for
                        // KML/KMZ, with only the message titles differing.
                        var boundaries = BoundaryImportHelpers.ImportMultiplaneBoundary(filename, UtmZone, UtmNs);
                        if (!string.IsNullOrEmpty(boundaries.ErrorMessage))
                        {
                            System.Windows.MessageBox.Show(boundaries.ErrorMessage, "Problem with Multiplane import");
                        }
                        else if (boundaries.Boundaries.Count <= 0)
                        {
                            System.Windows.MessageBox.Show("There did not appear to be any boundaries in this file?", "Problem with Multiplane import");
                        }
                        else
                        {
                            Data.Add(Tuple.Create<string, BoundaryImportResult>(filename, boundaries));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: with the control at zone 15 "N", a selected row imported under zone 14 "N" is
        /// passed through SetUtm before its boundaries are added, while a row already at 15 "N" is
        /// added unchanged.
        /// </summary>
        private void convertSelectedDataToBoundaries()
        {
            List<MultiBoundary> multiBoundaries = new List<MultiBoundary>();
            if (SelectedData.Count > 0)
            {
                foreach (var dataStore in SelectedData)
                {
                    var boundaries = dataStore.Item2;
                    if (boundaries == null) continue;
                    if (boundaries.UtmZone != UtmZone || boundaries.UtmNS != UtmNs)
                    {
                        // The converted list is written back into the row's own import result
                        // object held in Data, replacing the boundaries it stored.
                        boundaries.Boundaries = MultiBoundaryHelpers.SetUtm(boundaries.Boundaries, UtmZone, UtmNs);
                    }
                    multiBoundaries.AddRange(boundaries.Boundaries);
                }
            }
            BoundaryStore = flattenMultiBoundaries(multiBoundaries);
        }

        /// <summary>
        /// Flattens in selection order: each MultiBoundary yields the rings of its boundaries in
        /// turn, so the result is one list of point rings with no grouping left.
        /// </summary>
        private List<List<Point>> flattenMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            List<List<Point>> result = new();
            foreach (var multiBoundary in multiBoundaries)
            {
                result.AddRange(flattenMultiBoundary(multiBoundary));
            }
            return result;
        }

        private List<List<Point>> flattenMultiBoundary(MultiBoundary multiBoundary)
        {
            List<List<Point>> result = new();
            // A MultiBoundary with null or empty Boundaries adds no rings.
            if (multiBoundary.Boundaries != null && multiBoundary.Boundaries.Count > 0)
            {
                foreach(var boundary in multiBoundary.Boundaries)
                {
                    // SingleBoundaryToRingList may return several rings per boundary, and all of
                    // them are appended.
                    result.AddRange(SingleBoundaryHelpers.SingleBoundaryToRingList(boundary));
                }
            }
            return result;
        }

        public void Clear()
        {
            // UtmZone -1 and UtmNs "" restore the "no zone known" state that import methods test
            // for.
            UtmZone = -1;
            UtmNs = "";
            BoundaryStore = null;
            // A new collection replaces the shared registered default, so rows added later belong
            // to this control only.
            Data = new();
            SelectedData = new();
        }

    }
}
