/*
 * Hosts the plane-of-best-fit tool in a window that binds to itself. On load it checks that the
 * project has at least one active elevation layer and at least one active boundary layer, and
 * closes with a message if either is missing. Otherwise it asks the planeOfBestFit control to
 * display the base layers. IsCancelled stays true unless the OK button closed the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using GradeDesignProjectVariables;

using Microsoft.Win32;
using System.Windows.Threading;
using ControlLayerManagement.Models;

namespace ControlPlaneOfBestFit
{
    /// <summary>
    /// Interaction logic for WindowPlaneOfBestFit.xaml
    /// </summary>
    public partial class WindowPlaneOfBestFit : Window
    {
        public WindowPlaneOfBestFit()
        {
            InitializeComponent();

            // Starts true, so closing through Cancel, the title bar or a failed load check all
            // count as cancelled.
            IsCancelled = true;

            DataContext = this;

            Loaded += windowPlaneOfBestFit_Loaded;
        }

        /// <summary>
        /// ProjVars must be assigned before the window loads, because both checks read its layer
        /// lists.
        /// </summary>
        private void windowPlaneOfBestFit_Loaded(object sender, RoutedEventArgs e)
        {
            //Check for active elevation and boundary layers.  Exit tool if no active layers are found...
            if (ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActive).Count() == 0)
            {
                MessageBox.Show("You must activate at least one elevation layer before you can use this tool");
                // Closing here leaves IsCancelled true, so the caller sees the tool as cancelled.
                this.Close();
                return;
            }

            if (ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>().Where(l => l.IsActive).Count() == 0)
            {
                MessageBox.Show("You must activate at least one boundary layer before you can use this tool");
                this.Close();
                return;
            }

            // Reached only when both layer checks have passed.
            planeOfBestFit.DisplayBaseLayers();
        }

        #region dependency properties
        public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(CommonLib.HelperCode.GlobalProperties), typeof(WindowPlaneOfBestFit), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ProjVarsProperty = DependencyProperty.Register("ProjVars", typeof(ProjectVariables), typeof(WindowPlaneOfBestFit), new PropertyMetadata(null));
        public CommonLib.HelperCode.GlobalProperties Settings { get => (CommonLib.HelperCode.GlobalProperties)GetValue(SettingsProperty); set => SetValue(SettingsProperty, value); }
        public ProjectVariables ProjVars { get => (ProjectVariables)GetValue(ProjVarsProperty); set => SetValue(ProjVarsProperty, value); }
        #endregion

        #region events
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // This is the only place IsCancelled is cleared, and it happens before Close so the
            // flag is already set when closing runs.
            IsCancelled = false;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion

        public bool IsCancelled { get; set; }



    }
}
