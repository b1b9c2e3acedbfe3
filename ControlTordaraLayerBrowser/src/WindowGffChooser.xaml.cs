/*
 * Dialog that wraps the grower/farm/field chooser with a season list and a box for a new field
 * name. The constructors pass any preset grower, farm and field to the chooser as its one-time
 * defaults, and the root folder is applied on Loaded, which starts the chooser's folder scan.
 * After the window closes, callers check IsCancelled and then read SelectedGrower, SelectedFarm,
 * SelectedField and SelectedSeason.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ControlTordaraLayerBrowser
{
    public partial class WindowGffChooser : Window
    {

        string _rootFolder = string.Empty;
        public WindowGffChooser(string rootFolder)
        {
            InitializeComponent();

            initialise(rootFolder);
        }
        public WindowGffChooser(string rootFolder, string grower, string farm, string field)
        {
            InitializeComponent();

            // These must be set before the root folder is applied on Loaded, because the chooser
            // only picks defaults while filling its lists.
            growerFarmFieldChooser.DefaultGrower = grower;
            growerFarmFieldChooser.DefaultFarm = farm;
            growerFarmFieldChooser.DefaultField = field;

            initialise(rootFolder);
        }
        void initialise(string rootFolder)
        {
            // Range takes a count of year − 1990 + 1, so with a current year of N the seasons run
            // from 1990 to N inclusive, giving N − 1989 entries; "All seasons" is then placed
            // first.
            Seasons = Enumerable.Range(1990, System.DateTime.Now.Year - 1990 + 1).Select(n => n.ToString()).ToList();
            Seasons.Insert(0, "All seasons");

            _rootFolder = rootFolder;

            // Stays true unless OK is clicked, so closing with Cancel or the title bar reports a
            // cancel.
            IsCancelled = true;

            Loaded += WindowGffChooser_Loaded;
        }

        private void WindowGffChooser_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;

            // Deferred to Loaded so the scan starts once the window is shown; a folder that does
            // not exist is ignored.
            SetRootFolder(_rootFolder);
        }

        public void SetRootFolder(string rootFolder)
        {
            if (System.IO.Directory.Exists(rootFolder))
            {
                growerFarmFieldChooser.RootFolder = rootFolder;
            }
        }

        public static readonly DependencyProperty NewFieldNameProperty = DependencyProperty.Register("NewFieldName",
            typeof(string), typeof(WindowGffChooser), new UIPropertyMetadata(string.Empty));
        public string NewFieldName
        {
            get => (string)GetValue(NewFieldNameProperty);
            set => SetValue(NewFieldNameProperty, value);
        }

        public static readonly DependencyProperty SeasonsProperty = DependencyProperty.Register("Seasons",
            typeof(List<string>), typeof(WindowGffChooser), new UIPropertyMetadata(null));
        public List<string> Seasons
        {
            get => (List<string>)GetValue(SeasonsProperty);
            set => SetValue(SeasonsProperty, value);
        }

        public static readonly DependencyProperty SelectedSeasonProperty = DependencyProperty.Register("SelectedSeason",
            typeof(string), typeof(WindowGffChooser), new UIPropertyMetadata(System.DateTime.Now.Year.ToString()));
        public string SelectedSeason
        {
            get => (string)GetValue(SelectedSeasonProperty);
            set => SetValue(SelectedSeasonProperty, value);
        }

        public string SelectedGrower => growerFarmFieldChooser.SelectedGrower;

        public string SelectedFarm => growerFarmFieldChooser.SelectedFarm;

        public string SelectedField => growerFarmFieldChooser.SelectedField;

        public bool IsCancelled { get; set; }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name leaves the chooser's field selection as it is.
            if (!string.IsNullOrEmpty(NewFieldName.Trim()))
            {
                // A name that matches an existing field apart from case takes that field's
                // spelling; for example, typing north selects North. An unmatched name is still
                // set as SelectedField even though it is not in Fields, which raises
                // FieldSelectedEvent.
                var n = growerFarmFieldChooser.Fields.FindIndex(x => x.Equals(NewFieldName, System.StringComparison.OrdinalIgnoreCase));
                if (n != -1)
                {
                    NewFieldName = growerFarmFieldChooser.Fields[n];
                }
                
                growerFarmFieldChooser.SelectedField = NewFieldName;
            }
            IsCancelled = false;
            this.Close();
        }


        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
