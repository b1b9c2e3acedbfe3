/*
 * A WPF dialog collects a destination folder, client, farm, field and profile names and a system
 * type, then writes a supplied bitmap and its bounding box out as a reference layer through an RCD
 * model factory. The constructor stores the image, box and host id, and the Loaded handler makes
 * the window its own DataContext so the XAML binds to its dependency properties. The OK command is
 * enabled only while the folder exists and all four names are non-blank. Running it performs the
 * export on a BackgroundWorker behind a busy indicator, and the window closes only on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;

namespace JdEicHelpers
{
    /// <summary>
    /// Interaction logic for WindowExportAerialImage.xaml
    /// </summary>
    public partial class WindowExportAerialImage : Window
    {
        #region Static Declarations
        /// <summary>
        /// Being static, this one command instance is shared by every window of this type.
        /// </summary>
        public static RoutedUICommand OkCommand = new RoutedUICommand("OkCommand", "OkCommand", typeof(WindowExportAerialImage));
        #endregion

        #region Dependency Property Declarations
        /// <summary>
        /// The empty default makes Directory.Exists fail, so the OK command stays disabled until a
        /// folder is chosen.
        /// </summary>
        public static readonly DependencyProperty RcdPathProperty = DependencyProperty.Register("RcdPath", typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata(string.Empty));
        /// <summary>
        /// These defaults are what remain when the constructor receives a blank name, so Client,
        /// Farm and Field start non-blank.
        /// </summary>
        public static readonly DependencyProperty ClientProperty = DependencyProperty.Register("Client", typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata("Default Client"));
        public static readonly DependencyProperty FarmProperty = DependencyProperty.Register("Farm", typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata("Default Farm"));
        public static readonly DependencyProperty FieldProperty = DependencyProperty.Register("Field", typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata("Default Field"));
        public static readonly DependencyProperty AerialImageProperty = DependencyProperty.Register("AerialImage", typeof(Bitmap), typeof(WindowExportAerialImage), new PropertyMetadata(null));
        public static readonly DependencyProperty BoundingBoxProperty = DependencyProperty.Register("BoundingBox", typeof(Rect), typeof(WindowExportAerialImage), new PropertyMetadata(Rect.Empty));
        /// <summary>
        /// Metadata defaults are created once, so this same list instance is shared by all windows
        /// that never set SystemTypes.
        /// </summary>
        public static readonly DependencyProperty SystemTypesProperty = DependencyProperty.Register("SystemTypes", typeof(List<SystemType>), typeof(WindowExportAerialImage), new PropertyMetadata(new List<SystemType> { SystemType.GS2_1800, SystemType.GS2_2600, SystemType.GS3_2630 }));
        /// <summary>
        /// With this default, the export uses the GS3 factory unless the user picks another type.
        /// </summary>
        public static readonly DependencyProperty SystemTypeProperty = DependencyProperty.Register("SystemType", typeof(SystemType), typeof(WindowExportAerialImage), new PropertyMetadata(SystemType.GS3_2630));
        public static readonly DependencyProperty ProfileProperty = DependencyProperty.Register("Profile", typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata("Default_Profile"));
        #endregion

        #region Properties
        #region HostId
        /// <summary>
        /// A plain CLR property, not bindable. It is passed to factory creation together with the
        /// folder.
        /// </summary>
        public Guid HostId { get; set; }
        #endregion
        #region RcdPath
        public string RcdPath
        {
            get { return (string)GetValue(RcdPathProperty); }
            set { SetValue(RcdPathProperty, value); }
        }
        #endregion
        #region Client
        public string Client
        {
            get { return (string)GetValue(ClientProperty); }
            set { SetValue(ClientProperty, value); }
        }
        #endregion
        #region Farm
        public string Farm
        {
            get { return (string)GetValue(FarmProperty); }
            set { SetValue(FarmProperty, value); }
        }
        #endregion
        #region Field
        public string Field
        {
            get { return (string)GetValue(FieldProperty); }
            set { SetValue(FieldProperty, value); }
        }
        #endregion
        #region AerialImage
        public Bitmap AerialImage
        {
            get { return (Bitmap)GetValue(AerialImageProperty); }
            set { SetValue(AerialImageProperty, value); }
        }
        #endregion
        #region BBox
        public Rect BoundingBox
        {
            get { return (Rect)GetValue(BoundingBoxProperty); }
            set { SetValue(BoundingBoxProperty, value); }
        }
        #endregion
        #region SystemTypes
        public List<SystemType> SystemTypes
        {
            get { return (List<SystemType>)GetValue(SystemTypesProperty); }
            set { SetValue(SystemTypesProperty, value); }
        }
        #endregion
        #region SelectedSystemType
        public SystemType SystemType
        {
            get { return (SystemType)GetValue(SystemTypeProperty); }
            set { SetValue(SystemTypeProperty, value); }
        }
        #endregion
        #region Profile
        public string Profile
        {
            get { return (string)GetValue(ProfileProperty); }
            set { SetValue(ProfileProperty, value); }
        }
        #endregion
        #endregion

        /// <summary>
        /// The bitmap and box are stored as given. Only non-blank names replace the defaults, so
        /// passing null or whitespace keeps a usable placeholder.
        /// </summary>
        public WindowExportAerialImage(string client, string farm, string field, Bitmap bitmap, Rect bBox, Guid hostId)
        {
            InitializeComponent();
            // store the host id.
            HostId = hostId;
            // store the AOI
            BoundingBox = bBox;
            // store the aerial image
            AerialImage = bitmap;
            // process client, farm, and field names
            if (!string.IsNullOrWhiteSpace(client)) { Client = client; }
            if (!string.IsNullOrWhiteSpace(farm)) { Farm = farm; }
            if (!string.IsNullOrWhiteSpace(field)) { Field = field; }
            // Bindings are attached only once the window has loaded.
            Loaded += windowExportAerialImage_Loaded;
        }

        void windowExportAerialImage_Loaded(object sender, RoutedEventArgs e)
        {
            // Pointing DataContext at the window lets XAML bindings read and write the dependency
            // properties above.
            DataContext = this;
        }

        private void buttonSelectRcdPath_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            // ShowDialog returns bool?, so cancel or null leaves RcdPath unchanged.
            if (dialog.ShowDialog() == true) { RcdPath = dialog.SelectedPath; }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void okCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // Dependency properties can only be read on the UI thread, so their current values are
            // read here and handed to the worker as plain arguments.
            exportAerialImage(RcdPath, HostId, SystemType, Client, Farm, Field, Profile, AerialImage, BoundingBox);
        }

        private void okCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // WPF re-queries this as input changes. An empty or missing path fails
            // Directory.Exists, so a folder deleted after it was picked also disables OK.
            e.CanExecute = Directory.Exists(RcdPath)
                && !string.IsNullOrWhiteSpace(Client)
                && !string.IsNullOrWhiteSpace(Farm)
                && !string.IsNullOrWhiteSpace(Field)
                && !string.IsNullOrWhiteSpace(Profile);
        }

        #region Helper Methods
        void exportAerialImage(string rcdPath, Guid hostId, SystemType systemType, string client, string farm, string field, string profile, Bitmap aerialImage, Rect bBox)
        {
            // The indicator is set before the worker starts and is cleared in the completion
            // handler on every outcome.
            xctkBusyIndicator.IsBusy = true;

            var backgroundWorker = new System.ComponentModel.BackgroundWorker() { WorkerReportsProgress = true };
            backgroundWorker.DoWork += (sender, e) =>
            {
                // Exceptions are caught and stored as the Result, so the completion handler tells
                // them apart by type rather than through e.Error.
                try { e.Result = exportAerialImageWorker(rcdPath, hostId, systemType, client, farm, field, profile, aerialImage, bBox); }
                catch (Exception ex)
                {
                    CommonLib.Telemetry.TrackException(ex);
                    e.Result = ex;
                }
            };

            backgroundWorker.ProgressChanged += (sender, e) =>
            {
            };

            // The worker was created on the UI thread, so this handler runs there and may show
            // messages, touch controls and call Close.
            backgroundWorker.RunWorkerCompleted += (sender, e) =>
            {
                // show an error message
                if (e.Result is Exception) { CommonLib.HelperCode.MessageBoxHelper.DeprecatedShow((e.Result as Exception).Message); }
                // check the result.
                else if (e.Result is bool)
                {
                    // A false result shows a message and leaves the dialog open so the user can
                    // change the inputs and retry.
                    if (!Convert.ToBoolean(e.Result)) { CommonLib.HelperCode.MessageBoxHelper.DeprecatedShow("Hmmmm. For some reason the image export failed miserably!?"); }
                    else { Close(); }
                }
                else { CommonLib.HelperCode.MessageBoxHelper.DeprecatedShow("Hmmmm. For some reason the image export returned an unexpected result: " + e.Result.ToString()); }

                // stop the busy indicator
                xctkBusyIndicator.IsBusy = false;
            };

            // run the worker
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. It returns true after both exports and the refresh complete,
        /// and otherwise throws.
        /// </summary>
        bool exportAerialImageWorker(string rcdPath, Guid hostId, SystemType systemType, string client, string farm, string field, string profile, Bitmap aerialImage, Rect bBox)
        {
            var okay = false;
            // create the appropriate model factory based on the rdc system type
            JohnDeere.EIC.ModelsImpl.Factories.RcdModelFactory factory = null;
            // Both GS2 types share one factory. Any other value leaves factory null, which leads
            // to the exception below.
            switch (systemType)
            {
                case SystemType.GS2_1800:
                case SystemType.GS2_2600:
                    factory = RcdHelpers.CreatGS2ModelFactory(rcdPath, hostId);
                    break;

                case SystemType.GS3_2630:
                    factory = RcdHelpers.CreatGS3ModelFactory(rcdPath, hostId);
                    break;
            }

            // make sure the factory is created
            if (factory != null)
            {
                // get the setup and field export streams required to export the reference layer
                var setup = RcdHelpers.GetSetupStream(factory, client, farm, field, profile);
                // The setup is exported here and again after the layer is attached. The layer is
                // tied to the first field of the exported setup, and indexing fails if Fields is
                // empty.
                setup.Export();
                var referenceLayerField = setup.Setup.Fields[0];

                // The list is assigned to the stream first and the layer is added afterwards, just
                // before the stream is exported.
                var list = new List<JohnDeere.EIC.Models.RCD.Spatial.IReferenceLayer>();
                var stream = factory.CreateFieldExportStream(referenceLayerField);
                stream.ReferenceLayers = list;

                // create the reference layer
                list.Add(createAerialImageReferenceLayer(factory, referenceLayerField.ID, aerialImage, bBox));

                // export the setup stream
                setup.Export();
                // These messages go to standard output only and are not shown to the user.
                Console.WriteLine("Setup exported successfully.");

                // export the reference layer
                stream.Export();
                // Reaching this point means both exports returned without throwing. The card model
                // refresh follows.
                Console.WriteLine("Reference layer exported successfully.");

                // refresh to view the reference layer
                factory.CreateCardModel().Refresh();

                // the operation was successful
                okay = true;
            }
            else { throw new Exception("The model factory cannot be null!"); }

            // return the result
            return okay;
        }

        /// <summary>
        /// Builds a layer with a fixed name on the given field, with its extent taken from bBox,
        /// and attaches the bitmap unchanged.
        /// </summary>
        static JohnDeere.EIC.Models.RCD.Spatial.IReferenceLayer createAerialImageReferenceLayer(JohnDeere.EIC.ModelsImpl.Factories.RcdModelFactory factory, Guid fieldID, Bitmap aerialImage, Rect bBox)
        {
            // create the reference layer
            var output = factory.CreateReferenceLayer("T3D Image", fieldID, createDefaultMBR(factory, bBox));
            output.AerialImage = aerialImage;
            // return the reference layer
            return output;
        }

        /// <summary>
        /// Passes max Y, min Y, max X and min X, with both unit strings set to arcdeg. For example,
        /// X=-93.5, Y=41.2, Width=0.01 and Height=0.005 give 41.205, 41.2, -93.49 and -93.5.
        /// </summary>
        static JohnDeere.EIC.Models.RCD.Spatial.IMBR createDefaultMBR(JohnDeere.EIC.ModelsImpl.Factories.RcdModelFactory factory, Rect bBox)
        { return factory.CreateMBR("arcdeg", "arcdeg", bBox.Y + bBox.Height, bBox.Y, bBox.X + bBox.Width, bBox.X); }

        #endregion
    }
}
