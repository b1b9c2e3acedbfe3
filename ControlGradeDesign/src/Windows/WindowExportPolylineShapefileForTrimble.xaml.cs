/*
 * Dialog that asks for an export root folder plus client, farm, field and file names, then creates
 * root\client\farm\field and builds the shapefile path inside it. On load it opens the folder
 * browser straight away, and it closes if no root folder is set afterwards. After the window
 * closes the caller reads IsCancelled and FilePath. IsCancelled is cleared only when OK passes
 * every check and the folders have been created.
 */
using System;
using System.IO;
using System.Windows;

using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using Ookii.Dialogs.Wpf;

namespace ControlGradeDesign.Windows
{
	/// <summary>
	/// Interaction logic for WindowExportPolylineShapefileForTrimble.xaml
	/// </summary>
	public partial class WindowExportPolylineShapefileForTrimble : Window
	{
		/// <summary>
		/// Set to true on load, so closing by Cancel, the window's close button or an abandoned
		/// folder pick reports a cancellation. Only a successful OK sets it to false.
		/// </summary>
		public bool IsCancelled
		{
			get; set;
		}

		/// <summary>
		/// The export root chosen in the folder browser. It is null until a folder is picked,
		/// unless the caller set it before showing the window.
		/// </summary>
		public static readonly DependencyProperty DefaultPathProperty = DependencyProperty.Register("DefaultPath", typeof(string), typeof(WindowExportPolylineShapefileForTrimble), new PropertyMetadata(null));
		public string DefaultPath
		{
			get { return (string)GetValue(DefaultPathProperty); }
			set { SetValue(DefaultPathProperty, value); }
		}

		/// <summary>
		/// The result path. It is written only by checkFolderExistsAndCreateIfNot, so it stays null
		/// after a cancellation.
		/// </summary>
		public static readonly DependencyProperty FilePathProperty = DependencyProperty.Register("FilePath", typeof(string), typeof(WindowExportPolylineShapefileForTrimble), new PropertyMetadata(null));
		public string FilePath
		{
			get { return (string)GetValue(FilePathProperty); }
			set { SetValue(FilePathProperty, value); }
		}

		public static readonly DependencyProperty ClientProperty = DependencyProperty.Register("Client", typeof(string), typeof(WindowExportPolylineShapefileForTrimble), new PropertyMetadata(null));
		public string Client
		{
			get { return (string)GetValue(ClientProperty); }
			set { SetValue(ClientProperty, value); }
		}

		public static readonly DependencyProperty FarmProperty = DependencyProperty.Register("Farm", typeof(string), typeof(WindowExportPolylineShapefileForTrimble), new PropertyMetadata(null));
		public string Farm
		{
			get { return (string)GetValue(FarmProperty); }
			set { SetValue(FarmProperty, value); }
		}

		public static readonly DependencyProperty FieldProperty = DependencyProperty.Register("Field", typeof(string), typeof(WindowExportPolylineShapefileForTrimble), new PropertyMetadata(null));
		public string Field
		{
			get { return (string)GetValue(FieldProperty); }
			set { SetValue(FieldProperty, value); }
		}

		public static readonly DependencyProperty FileNameProperty = DependencyProperty.Register("FileName", typeof(string), typeof(WindowExportPolylineShapefileForTrimble), new PropertyMetadata(null));
		public string FileName
		{
			get { return (string)GetValue(FileNameProperty); }
			set { SetValue(FileNameProperty, value); }
		}

		public WindowExportPolylineShapefileForTrimble()
		{
			InitializeComponent();
			this.Loaded += windowExportShapefileForTrimble_Loaded;
		}

		private void windowExportShapefileForTrimble_Loaded(object sender, RoutedEventArgs e)
		{
			this.IsCancelled = true;
			// Makes the window its own binding source, so the XAML binds directly to these
			// dependency properties.
			this.DataContext = this;

			this.selectFolder();
			// A DefaultPath the caller set beforehand survives a cancelled browse, and then the
			// window stays open.
			if (DefaultPath == null)
			{
				this.Close();
			}
		}

		/// <summary>
		/// Example: DefaultPath "D:\Export", Client "ClientA", Farm "North", Field "F1" and
		/// FileName "lines" give D:\Export\ClientA\North\F1\lines plus the shapefile extension.
		/// Each folder level is created if missing, and MakeValidFileName is applied to the name
		/// with its extension attached.
		/// </summary>
		private void checkFolderExistsAndCreateIfNot()
		{
			var client = System.IO.Path.Combine(DefaultPath, Client);
			var farm = System.IO.Path.Combine(client, Farm);
			var field = System.IO.Path.Combine(farm, Field);

			this.CreateDirectory(client);
			this.CreateDirectory(farm);
			this.CreateDirectory(field);

			this.FilePath = System.IO.Path.Combine(field, FileIoHelpers.MakeValidFileName(FileName + "." + FileIoHelpers.SHAPEFILE_EXTENSION));
		}

		/// <summary>
		/// Existing folders are left alone. Creation errors propagate to the try block in
		/// buttonOk_Click.
		/// </summary>
		public void CreateDirectory(string path)
		{
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}

		/// <summary>
		/// The checks run in a fixed order: missing values first, then invalid characters, then
		/// whether the root exists. The first failure shows a message and keeps the window open for
		/// correction. Names are rejected when blank or whitespace, but DefaultPath only when null
		/// or empty.
		/// </summary>
		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			//Check validation of inputs
			if (string.IsNullOrEmpty(this.DefaultPath))
			{
				MessageBoxHelper.Show("Select directory to export.", "Alert");
				return;
			}

			if (string.IsNullOrWhiteSpace(this.Client))
			{
				MessageBoxHelper.Show("Please enter client name.", "Alert");
				return;
			}

			if (string.IsNullOrWhiteSpace(this.Farm))
			{
				MessageBoxHelper.Show("Please enter farm name.", "Alert");
				return;
			}

			if (string.IsNullOrWhiteSpace(this.Field))
			{
				MessageBoxHelper.Show("Please enter field name.", "Alert");
				return;
			}

			if (string.IsNullOrWhiteSpace(this.FileName))
			{
				MessageBoxHelper.Show("Please enter file name.", "Alert");
				return;
			}

			if (!FileIoHelpers.IsValidFileName(Client))
			{
				MessageBoxHelper.Show("It looks like you entered invalid character for Client name." + Environment.NewLine + "Please change it.", "Alert");
				return;
			}

			if (!FileIoHelpers.IsValidFileName(Farm))
			{
				MessageBoxHelper.Show("It looks like you entered invalid character for Farm name." + Environment.NewLine + "Please change it.", "Alert");
				return;
			}

			if (!FileIoHelpers.IsValidFileName(Field))
			{
				MessageBoxHelper.Show("It looks like you entered invalid character for Field name." + Environment.NewLine + "Please change it.", "Alert");
				return;
			}

			if (!FileIoHelpers.IsValidFileName(FileName))
			{
				MessageBoxHelper.Show("It looks like you entered invalid character for FileName name." + Environment.NewLine + "Please change it.", "Alert");
				return;
			}

			//Check Directory exists
			if (!Directory.Exists(this.DefaultPath))
			{
				MessageBoxHelper.Show("Selected file path doesn't exist.", "Alert");
				return;
			}

			// Any error while creating the folders or building the path is logged and shown. The
			// window stays open with IsCancelled still true.
			try
			{
				this.checkFolderExistsAndCreateIfNot();
				if (string.IsNullOrWhiteSpace(this.FilePath))
				{
					throw new System.Exception("wrong directory(" + this.FilePath + ")");
				}
				this.IsCancelled = false;
				Close();
			}
			catch (Exception ex)
			{
				Telemetry.TrackException(ex);
				MessageBoxHelper.Show("Failed to create folder for export." + Environment.NewLine +
					"Please check the directory." + Environment.NewLine +
					"Detail: " + ex.Message,
					"Alert");
			}
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void buttonDialog_Click(object sender, RoutedEventArgs e)
		{
			this.selectFolder();
		}

		/// <summary>
		/// Cancelling or closing the browser returns false or null, which keeps the previous
		/// DefaultPath. A new folder cannot be made from inside the dialog.
		/// </summary>
		private void selectFolder()
		{
			var folderPopup = new VistaFolderBrowserDialog
			{
				Description = NGettext.Wpf.Translation._("Save as"),
				ShowNewFolderButton = false,
				UseDescriptionForTitle = true,
			};

			bool? ok = folderPopup.ShowDialog();
			if (!ok.GetValueOrDefault(false))
			{
				return;
			}

			this.DefaultPath = folderPopup.SelectedPath;
		}
	}
}
