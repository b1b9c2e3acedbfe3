using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ControlLoadTciProject.HelperCode;

namespace ControlLoadTciProject
{
    /// <summary>
    /// Lists the TCI project files found below a folder, filtered by the search box, and lets the
    /// user pick one.
    /// </summary>
    public partial class WindowLoadTciProject : Window
    {
        private readonly string _projectsFolder;
        private string _chosenPath = string.Empty;

        public WindowLoadTciProject(string projectsFolder)
        {
            InitializeComponent();
            _projectsFolder = projectsFolder;
        }

        /// <summary>
        /// Fills the list with the project files whose names contain the search text. A single
        /// match is selected.
        /// </summary>
        public void applySearch()
        {
            var projects = TciProjectFinder.FindProjects(_projectsFolder, textBoxSearch.Text);
            listBoxProjects.ItemsSource = projects;
            if (projects.Count == 1)
            {
                listBoxProjects.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows the window modally. Returns the full path of the chosen project file, or an empty
        /// string when the window was closed without a choice.
        /// </summary>
        public new string ShowDialog()
        {
            return base.ShowDialog() == true ? _chosenPath : string.Empty;
        }

        private void textBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            applySearch();
        }

        private void buttonOpen_Click(object sender, RoutedEventArgs e)
        {
            if (!(listBoxProjects.SelectedItem is string project))
            {
                return;
            }

            _chosenPath = Path.Combine(_projectsFolder, project);
            DialogResult = true;
            Close();
        }
    }
}
