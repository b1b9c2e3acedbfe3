/*
 * Lets the user pick a grower, farm and field by walking a folder tree. Growers are the subfolders
 * of RootFolder, farms are the subfolders of the chosen grower, and fields are the distinct field
 * names of the layers read from the farm's *.TORDARA files. Each dependency property callback
 * drives the next level: setting RootFolder scans growers and sets SelectedGrower, which scans
 * farms and sets SelectedFarm, which starts a background layer scan whose result fills Fields and
 * sets SelectedField. Layer scans run on one reused BackgroundWorker, and requests that arrive
 * while it is busy cancel the running scan and wait in a queue.
 */
using CommonLib.HelperCode;
using MapLib;
using VelroRa.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ControlTordaraLayerBrowser
{
    public partial class ctrlGrowerFarmFieldChooser : UserControl
    {
        /// <summary>
        /// Raised from the SelectedField change callback whenever SelectedField changes to a
        /// non-null value, with this control as the sender and empty EventArgs.
        /// </summary>
        public delegate void FieldSelectedHandler(object sender, EventArgs e);
        public event FieldSelectedHandler FieldSelectedEvent;

        /// <summary>
        /// First entry of Fields, inserted ahead of the sorted field names after every completed
        /// layer scan.
        /// </summary>
        readonly string _allFieldsString = "All fields";
        readonly BackgroundWorker _findAllLayersWorker = new BackgroundWorker();
        /// <summary>
        /// File lists from scan requests that came in while the worker was busy; the completion
        /// handler starts one of them each time a run finishes.
        /// </summary>
        readonly Queue<List<string>> _fileList = new Queue<List<string>>();
        /// <summary>
        /// Guards the one-time wiring of the worker's handlers, so repeated scans do not attach
        /// them again.
        /// </summary>
        bool _findAllLayersWorkerInitialised = false;

        public ctrlGrowerFarmFieldChooser()
        {
            InitializeComponent();

            Loaded += CtrlGrowerFarmFieldChooser_Loaded;
        }

        /// <summary>
        /// DataContext is set on Loaded, so bindings in the XAML resolve against this control's own
        /// properties.
        /// </summary>
        private void CtrlGrowerFarmFieldChooser_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;
        }

        /// <summary>
        /// The four default backing fields are static, so a default set through one instance is
        /// seen, and cleared, by every instance. Each default is used once: the first list that
        /// contains it selects it and then empties it.
        /// </summary>
        private static string _defaultRootFolder = string.Empty;
        public string DefaultRootFolder
        {
            get { return _defaultRootFolder; }
            set { _defaultRootFolder = value; }
        }

        private static string _defaultGrower = string.Empty;
        public string DefaultGrower
        {
            get { return _defaultGrower; }
            set { _defaultGrower = value; }
        }

        private static string _defaultFarm = string.Empty;
        public string DefaultFarm
        {
            get { return _defaultFarm; }
            set { _defaultFarm = value; }
        }

        private static string _defaultField = string.Empty;
        public string DefaultField
        {
            get { return _defaultField; }
            set { _defaultField = value; }
        }

        public static readonly DependencyProperty ShowVerticalProperty = DependencyProperty.Register("ShowVertical",
            typeof(bool), typeof(ctrlGrowerFarmFieldChooser), new UIPropertyMetadata(false));
        public bool ShowVertical
        {
            get => (bool)GetValue(ShowVerticalProperty);
            set => SetValue(ShowVerticalProperty, value);
        }

        /// <summary>
        /// When false, setupFarm returns at once, so no layer scan runs and Fields and
        /// SelectedField keep their old values.
        /// </summary>
        public static readonly DependencyProperty ShowFieldsProperty = DependencyProperty.Register("ShowFields",
            typeof(bool), typeof(ctrlGrowerFarmFieldChooser), new UIPropertyMetadata(true));
        public bool ShowFields
        {
            get => (bool)GetValue(ShowFieldsProperty);
            set => SetValue(ShowFieldsProperty, value);
        }

        /// <summary>
        /// Holds the layers from the last completed scan. It is reset to an empty list when a scan
        /// starts on an idle worker, and replaced by the worker's result when that scan finishes.
        /// </summary>
        public List<ILayerPreviewInfo> AllLayers { get; set; }
        /// <summary>
        /// A path that does not exist is ignored and leaves RootFolder as it was.
        /// </summary>
        public void SetRootFolder(string rootFolder)
        {
            if (Directory.Exists(rootFolder))
            {
                RootFolder = rootFolder;
            }
        }

        public static readonly DependencyProperty RootFolderProperty = DependencyProperty.Register("RootFolder",
            typeof(string), typeof(ctrlGrowerFarmFieldChooser), new PropertyMetadata(string.Empty, rootFolder_PropertyChanged));
        /// <summary>
        /// Rescans growers whenever RootFolder changes; assigning the same path again raises no
        /// change, so it triggers no rescan.
        /// </summary>
        static void rootFolder_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            ((ctrlGrowerFarmFieldChooser)dobj).findAllGrowers(e.NewValue.ToString());
        }
        public string RootFolder
        {
            get => (string)GetValue(RootFolderProperty);
            set => SetValue(RootFolderProperty, value);
        }

        public static readonly DependencyProperty GrowersProperty = DependencyProperty.Register("Growers",
            typeof(List<string>), typeof(ctrlGrowerFarmFieldChooser), new UIPropertyMetadata(new List<string>()));
        public List<string> Growers
        {
            get => (List<string>)GetValue(GrowersProperty);
            set => SetValue(GrowersProperty, value);
        }

        public static readonly DependencyProperty SelectedGrowerProperty = DependencyProperty.Register("SelectedGrower",
            typeof(string), typeof(ctrlGrowerFarmFieldChooser), new PropertyMetadata(string.Empty, selectedGrower_PropertyChanged));
        /// <summary>
        /// Selecting a grower loads its farms; a null value is skipped.
        /// </summary>
        static void selectedGrower_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                ((ctrlGrowerFarmFieldChooser)dobj).findAllFarms(e.NewValue.ToString());
            }
        }
        public string SelectedGrower
        {
            get => (string)GetValue(SelectedGrowerProperty);
            set => SetValue(SelectedGrowerProperty, value);
        }

        public static readonly DependencyProperty FarmsProperty = DependencyProperty.Register("Farms",
            typeof(List<string>), typeof(ctrlGrowerFarmFieldChooser), new UIPropertyMetadata(new List<string>()));
        public List<string> Farms
        {
            get => (List<string>)GetValue(FarmsProperty);
            set => SetValue(FarmsProperty, value);
        }

        public static readonly DependencyProperty SelectedFarmProperty = DependencyProperty.Register("SelectedFarm",
            typeof(string), typeof(ctrlGrowerFarmFieldChooser), new PropertyMetadata(string.Empty, selectedFarm_PropertyChanged));
        /// <summary>
        /// Selecting a farm starts the layer scan for it; a null value is skipped.
        /// </summary>
        static void selectedFarm_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                ((ctrlGrowerFarmFieldChooser)dobj).setupFarm(e.NewValue.ToString());
            }
        }
        public string SelectedFarm
        {
            get => (string)GetValue(SelectedFarmProperty);
            set => SetValue(SelectedFarmProperty, value);
        }

        public static readonly DependencyProperty FieldsProperty = DependencyProperty.Register("Fields",
            typeof(List<string>), typeof(ctrlGrowerFarmFieldChooser), new UIPropertyMetadata(new List<string>()));
        public List<string> Fields
        {
            get => (List<string>)GetValue(FieldsProperty);
            set => SetValue(FieldsProperty, value);
        }

        public static readonly DependencyProperty SelectedFieldProperty = DependencyProperty.Register("SelectedField",
            typeof(string), typeof(ctrlGrowerFarmFieldChooser), new PropertyMetadata(string.Empty, selectedField_PropertyChanged));
        /// <summary>
        /// Only changes to a non-null value notify listeners.
        /// </summary>
        static void selectedField_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                if (((ctrlGrowerFarmFieldChooser)dobj).FieldSelectedEvent != null)
                {
                    ((ctrlGrowerFarmFieldChooser)dobj).FieldSelectedEvent(dobj, new EventArgs());
                }
            }
        }
        public string SelectedField
        {
            get => (string)GetValue(SelectedFieldProperty);
            set => SetValue(SelectedFieldProperty, value);
        }

        void findAllGrowers(string path)
        {
            // The path must exist, because Directory.GetDirectories throws otherwise;
            // SetRootFolder checks this before assigning RootFolder.
            List<string> growerFolders = new List<string>(Directory.GetDirectories(path));
            List<string> growerList = new List<string>();
            foreach (var f in growerFolders)
            {
                // Folders whose names start with DDS_, in any case, are left out; for example,
                // "dds_backup" is skipped.
                if (Path.GetFileName(f).StartsWith("DDS_", StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    growerList.Add(Path.GetFileName(f));
                }
            }

            // The growers are sorted with the default string comparer, so their order does not
            // depend on the order the file system returns.
            Growers = (from g in growerList orderby g select g).ToList();

            if (Growers.Count > 0)
            {
                // If the current grower is still present, assigning it again would not fire the
                // change callback. The else branch therefore calls findAllFarms directly to
                // refresh the farms.
                if (!Growers.Contains(SelectedGrower))
                {
                    if (DefaultGrower.Length > 0 && Growers.Contains(DefaultGrower))
                    {
                        SelectedGrower = DefaultGrower;
                        // Cleared after use, so later rescans keep the user's choice instead of
                        // jumping back to the default.
                        DefaultGrower = string.Empty;
                    }
                    else
                    {
                        SelectedGrower = Growers[0];
                    }
                }
                else
                {
                    findAllFarms(SelectedGrower);
                }
            }
        }

        void findAllFarms(string grower)
        {
            // Built from RootFolder and the grower's folder name; for example, root R and grower G
            // give R\G.
            string growerPath = System.IO.Path.Combine(RootFolder, grower);
            if (Directory.Exists(growerPath))
            {
                List<string> farmFolders = new List<string>(Directory.GetDirectories(growerPath));
                List<string> farmList = new List<string>();
                foreach (var f in farmFolders)
                {
                    farmList.Add(Path.GetFileName(f));
                }

                // Unlike growers, farms keep the file system's order and are neither sorted nor
                // filtered.
                Farms = farmList;

                if (Farms.Count > 0)
                {
                    // Same pattern as growers: a farm that is still present is rescanned by
                    // calling setupFarm directly, because reassigning the same value would not
                    // trigger selectedFarm_PropertyChanged.
                    if (!Farms.Contains(SelectedFarm))
                    {
                        if (DefaultFarm.Length > 0 && Farms.Contains(DefaultFarm))
                        {
                            SelectedFarm = DefaultFarm;
                            DefaultFarm = string.Empty;
                        }
                        else
                        {
                            SelectedFarm = Farms[0];
                        }
                    }
                    else
                    {
                        setupFarm(SelectedFarm);
                    }
                }
            }
            else
            {
                // A missing grower folder leaves Farms and SelectedFarm unchanged and only informs
                // the user.
                MessageBoxHelper.Show("There does not currently appear to be a data folder available for grower '" + grower + "' at the location '" + RootFolder + "'");
            }
        }

        /// <summary>
        /// Scans the farm's TordaRaMAGE folder for *.TORDARA files. A missing folder still starts a scan
        /// with an empty list, which yields only the "All fields" entry.
        /// </summary>
        void setupFarm(string farm)
        {
            // The guard tests SelectedFarm while the path below uses the farm argument; both
            // callers pass the current SelectedFarm, so the two match.
            if (SelectedFarm.Length == 0
             || ShowFields == false)
            {
                return;
            }

            // Files are searched in RootFolder\grower\farm\TordaRaMAGE, and only *.TORDARA files
            // directly in that folder are matched, not those in subfolders.
            string tordaraFolderPath = System.IO.Path.Combine(RootFolder, SelectedGrower);
            tordaraFolderPath = System.IO.Path.Combine(tordaraFolderPath, farm);
            tordaraFolderPath = System.IO.Path.Combine(tordaraFolderPath, "TordaRaMAGE");

            List<string> tordaraFileList = new List<string>();

            if (Directory.Exists(tordaraFolderPath))
            {
                tordaraFileList = new List<string>(Directory.GetFiles(tordaraFolderPath, "*.TORDARA"));
            }
            findAllLayers(tordaraFileList);
        }

        void findAllFields(List<ILayerPreviewInfo> allLayers)
        {
            List<string> fieldList = new List<string>();
            // Reads the AllLayers property rather than its argument; the completion handler
            // assigns AllLayers just before calling this, so both hold the same list.
            foreach (var lpi in this.AllLayers)
            {
                // Duplicate names are kept once, compared exactly and case-sensitively; for
                // example, layers named North, North and East give East, North after sorting.
                if (!fieldList.Contains(lpi.FieldName))
                    fieldList.Add(lpi.FieldName);
            }
            fieldList.Sort();

            fieldList.Insert(0, _allFieldsString);

            Fields = fieldList;

            if (Fields.Count > 0)
            {
                // The count check always passes because "All fields" was just inserted. A
                // previously selected field that is still listed stays selected and raises no
                // event; otherwise the unused default or the first entry, "All fields", is picked.
                if (!Fields.Contains(SelectedField))
                {
                    if (DefaultField.Length > 0 && Fields.Contains(DefaultField))
                    {
                        SelectedField = DefaultField;
                        DefaultField = string.Empty;
                    }
                    else
                    {
                        SelectedField = Fields[0];
                    }
                }
            }
        }

        void findAllLayers(List<string> mifFileList)
        {
            // Only one run happens at a time: while a scan is in progress, this request asks it to
            // stop and queues its file list for the completion handler to start.
            if (_findAllLayersWorker.IsBusy)
            {
                _findAllLayersWorker.CancelAsync();
                _fileList.Enqueue(mifFileList);
                return;
            }

            AllLayers = new List<ILayerPreviewInfo>();

            _findAllLayersWorker.WorkerSupportsCancellation = true;
            _findAllLayersWorker.WorkerReportsProgress = true;

            // The mask covers the control while scanning, and the completion handler hides it
            // again.
            MaskGrid.Visibility = Visibility.Visible;

            if (!_findAllLayersWorkerInitialised)
            {
                _findAllLayersWorkerInitialised = true;

                // BackgroundWorker raises this on the thread that started it, so it may update
                // controls. Queued requests take priority: if any are waiting, the next one
                // starts, and the result of the run that just ended is dropped even if it was not
                // cancelled.
                _findAllLayersWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate(object sender, RunWorkerCompletedEventArgs e)
                {
                    if (_fileList.Count > 0)
                    {
                        mifFileList = _fileList.Dequeue();
                        // The grower and farm passed here are the ones selected when the run
                        // restarts, not when the list was queued.
                        _findAllLayersWorker.RunWorkerAsync(new List<object>() { mifFileList, SelectedGrower, SelectedFarm });
                    }
                    else if (e.Error == null && e.Result != null)
                    {
                        // A cancelled run returns null, so a null result or an error leaves Fields
                        // unchanged and AllLayers as the empty list set when the scan began.
                        AllLayers = (List<ILayerPreviewInfo>)e.Result;
                        findAllFields(AllLayers);
                    }
                    MaskGrid.Visibility = Visibility.Hidden;
                });

                // Progress is shown in the overlay; UserState is the path of the file just read,
                // and only its file name is displayed.
                _findAllLayersWorker.ProgressChanged += new ProgressChangedEventHandler(delegate(object sender, ProgressChangedEventArgs e)
                {
                    pbProgress.Value = e.ProgressPercentage;
                    textBlockProgressUpper.Text = "Scanning...";
                    textBlockProgressLower.Text = Path.GetFileName(e.UserState.ToString());

                    Console.WriteLine(e.ProgressPercentage.ToString() + "% " + e.UserState.ToString());
                });

                // Runs off the UI thread and touches no controls. The argument is a list holding
                // the file list, grower name and farm name in that order, and every layer read is
                // stamped with that grower and farm.
                _findAllLayersWorker.DoWork += new DoWorkEventHandler(delegate(object sender, DoWorkEventArgs e)
                {
                    List<string> files = (List<string>)((List<object>)e.Argument)[0];
                    string growerName = ((List<object>)e.Argument)[1].ToString();
                    string farmName = ((List<object>)e.Argument)[2].ToString();

                    List<ILayerPreviewInfo> layerList = new List<ILayerPreviewInfo>();

                    // An empty file list skips the loop, so there is no division by zero; the
                    // result is an empty list, which yields only "All fields".
                    int count = files.Count;
                    int index = 0;

                    foreach (var f in files)
                    {
                        List<ILayerPreviewInfo> iLayers = new List<ILayerPreviewInfo>();
                        iLayers.AddRange(TordaraLayerList.GetAllLayers(f));

                        foreach (var layer in iLayers)
                        {
                            layer.GrowerName = growerName;
                            layer.FarmName = farmName;
                        }

                        layerList.AddRange(iLayers);

                        ++index;
                        // The percentage multiplies by 100 before integer division; with 3 files
                        // it reports 33, 66 and 100.
                        _findAllLayersWorker.ReportProgress(Convert.ToInt32(100 * index / count), f);

                        // Cancellation is checked only after a whole file has been read and
                        // reported, so a cancel takes effect at the next file boundary; the
                        // partial list is discarded by returning null.
                        if (_findAllLayersWorker.CancellationPending == true)
                        {
                            layerList = null;
                            break;
                        }
                    }

                    e.Result = layerList;

                });
            }

            // The arguments are packed in the order DoWork unpacks them: files, grower, farm.
            _findAllLayersWorker.RunWorkerAsync(new List<object>() { mifFileList, SelectedGrower, SelectedFarm });
        }
    }
}
