/*
 * A panel that toggles a permanent "Wetting Front Layer" on the map. The command either removes an
 * existing layer or opens WindowWettingFrontControls, seeded with the Z range of the first raster
 * in RasterStores. That window's CreateWettingFront event starts a background run that marks each
 * cell of that raster at or below the chosen elevation. The run updates the busy indicator while
 * it works, then adds the greyscale layer and sends the submerged area back to the window.
 * _currentWorker ensures that only the latest run is applied, and setting RasterStores to null
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLib.HelperCode;
using MapLib;
using Mapper;

namespace ControlWettingFront
{
	/// <summary>
	/// Contains the UserControl for a panel that creates/removes the wetting front layer on the map
	/// </summary>

	public partial class ctrlWettingFront : UserControl
	{
		#region enums

		/// <summary>
		/// Its CanExecute handler always allows execution; the executed handler toggles between
		/// removing the layer and opening the controls window.
		/// </summary>
		public static RoutedUICommand CreateWettingFrontCommand = new RoutedUICommand("CreateWettingFrontCommand", "CreateWettingFrontCommand", typeof(ctrlWettingFront));

		#endregion

		#region dependency properties

		public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl", typeof(MapControl), typeof(ctrlWettingFront), new UIPropertyMetadata(null));

		public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow", typeof(Window), typeof(ctrlWettingFront), new UIPropertyMetadata(null));

		/// <summary>
		/// Assigning a different collection calls rasterStoresChanged, and null closes the controls
		/// window and clears SurfaceExists. Adding or removing items in the same collection does
		/// not trigger it.
		/// </summary>
		public static readonly DependencyProperty RasterStoresProperty = DependencyProperty.Register("RasterStores", typeof(ObservableCollection<Tuple<string, RasterStore>>), typeof(ctrlWettingFront), new FrameworkPropertyMetadata(null, OnSurfaceRasterStorePropertyChanged));

		public static readonly DependencyProperty SurfaceLayerNameProperty = DependencyProperty.Register("SurfaceLayerName", typeof(string), typeof(ctrlWettingFront), new UIPropertyMetadata(string.Empty));

		public static readonly DependencyProperty SurfaceExistsProperty = DependencyProperty.Register("SurfaceExists", typeof(bool), typeof(ctrlWettingFront), new UIPropertyMetadata(false));

		/// <summary>
		/// On the map's 0 to 1 scale and passed straight to SetLayerOpacity, unlike the editor's
		/// percentage; a change applies to an existing layer at once.
		/// </summary>
		public static readonly DependencyProperty SurfaceOpacityProperty = DependencyProperty.Register("SurfaceOpacity", typeof(double), typeof(ctrlWettingFront), new FrameworkPropertyMetadata(0.90, OnSurfaceOpacityPropertyChanged));

		/// <summary>
		/// The BusyStatus created here is the default shared by every instance that does not assign
		/// its own.
		/// </summary>
		public static readonly DependencyProperty BusyIndicationStatusProperty = DependencyProperty.Register("BusyIndicationStatus", typeof(BusyStatus), typeof(ctrlWettingFront), new FrameworkPropertyMetadata(new BusyStatus(), OnBusyIndicationStatusPropertyChanged));

		#endregion

		#region fields

		private WindowWettingFrontControls _windowWettingFrontControls;

		/// <summary>
		/// Name of the permanent layer, distinct from the editor's temporary layer, so both can be
		/// on the map at once.
		/// </summary>
		private readonly string _wettingFrontLayerName = "Wetting Front Layer";

		/// <summary>
		/// The most recently started worker; results and progress from earlier workers are ignored.
		/// </summary>
		private BackgroundWorker _currentWorker;

		#endregion

		#region constructors

		public ctrlWettingFront()
		{
			InitializeComponent();
			Loaded += ctrlWettingFront_Loaded;
		}

		#endregion

		#region event handling

		private void ctrlWettingFront_Loaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribes so that the DataContext is set only on the first load.
			Loaded -= ctrlWettingFront_Loaded;

			//set the datacontext so the resources can get to the MainWindowResource dictionary
			DataContext = this;
		}
		
		private void windowWettingFrontControls_CreateWettingFront(object sender, double elevation)
		{
			createWettingFront(elevation);
		}

		private void windowWettingFrontControls_Closed(object sender, EventArgs e)
		{
			// Re-enables the button that was disabled while the window was open, and detaches both
			// handlers from the closed window.
			buttonLandscapeChange.IsEnabled = true;

			_windowWettingFrontControls.Closed -= windowWettingFrontControls_Closed;
			_windowWettingFrontControls.CreateWettingFront -= windowWettingFrontControls_CreateWettingFront;
		}

		/// <summary>
		/// When a layer exists the command only removes it; a new window opens on the next
		/// execution.
		/// </summary>
		private void createWettingFrontCommandHandler(object sender, ExecutedRoutedEventArgs e)
		{
			//if the surface exists remove it
			if (SurfaceExists)
			{
				MapControl.DeleteRasterLayer(_wettingFrontLayerName);
				SurfaceExists = false;
				return;
			}

			//open wetting front window
			openWettingFrontControlsWindow();
		}

		private void createWettingFrontCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		#endregion

		#region implementation of dependency properties

		public MapControl MapControl
		{
			get { return (MapControl)GetValue(MapControlProperty); }
			set { SetValue(MapControlProperty, value); }
		}

		public Window ParentWindow
		{
			get { return (Window)GetValue(ParentWindowProperty); }
			set { SetValue(ParentWindowProperty, value); }
		}

		public ObservableCollection<Tuple<string, RasterStore>> RasterStores
		{
			get { return (ObservableCollection<Tuple<string, RasterStore>>)GetValue(RasterStoresProperty); }
			set { SetValue(RasterStoresProperty, value); }
		}

		public static void OnSurfaceRasterStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as ctrlWettingFront).rasterStoresChanged();
		}

		public string SurfaceLayerName
		{
			get { return (string)GetValue(SurfaceLayerNameProperty); }
			set { SetValue(SurfaceLayerNameProperty, value); }
		}

		public bool SurfaceExists
		{
			get { return (bool)GetValue(SurfaceExistsProperty); }
			set { SetValue(SurfaceExistsProperty, value); }
		}

		public double SurfaceOpacity
		{
			get { return (double)GetValue(SurfaceOpacityProperty); }
			set { SetValue(SurfaceOpacityProperty, value); }
		}

		public static void OnSurfaceOpacityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as ctrlWettingFront).setOverlayOpacity();
		}

		public BusyStatus BusyIndicationStatus
		{
			get { return (BusyStatus)GetValue(BusyIndicationStatusProperty); }
			set { SetValue(BusyIndicationStatusProperty, value); }
		}

		public static void OnBusyIndicationStatusPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{

		}

		#endregion

		#region private methods

		private void openWettingFrontControlsWindow()
		{
			// Needs at least one entry in RasterStores; the first raster's Z range seeds the
			// window's elevation limits.
			double rasterMinZ = RasterStores[0].Item2.ZStatistics.Minimum;
			double rasterMaxZ = RasterStores[0].Item2.ZStatistics.Maximum;

			_windowWettingFrontControls = new WindowWettingFrontControls(rasterMinZ, rasterMaxZ)
			{
				Owner = UIHelper.TryFindParent<Window>(this),
				ShowInTaskbar = false,
				WindowStyle = WindowStyle.ToolWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};

			_windowWettingFrontControls.Closed += windowWettingFrontControls_Closed;
			_windowWettingFrontControls.CreateWettingFront += windowWettingFrontControls_CreateWettingFront;

			// Stays disabled until the window's Closed handler runs, so the button cannot open a
			// second window meanwhile.
			buttonLandscapeChange.IsEnabled = false;

			_windowWettingFrontControls.Show();
		}

		private void createWettingFront(double elevation)
		{
			// Always computes from the first raster, the same one whose range seeded the window.
			RasterStore sourceSurface = RasterStores[0].Item2;

			RasterStore surface = RasterMorphs.Clone<RasterStore>(sourceSurface);

            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
			// Becomes current before it starts, so both the completion and the progress handlers
			// now ignore any older worker.
			_currentWorker = worker;

			worker.DoWork += (s, args) => 
			{
				int progress = 0;
				int submergedPixels = 0;
				double submergedArea = 0.0;

                int columnCount = surface.ColumnCount;
                int rowCount = surface.RowCount;
                double noDataValue = surface.NullValue;
				double[,] grid = surface.GetGrid();

                double[,] gridNew = GridHelpers.InitializeGridWithValue<double>(columnCount, rowCount, 255);

                Parallel.For(0, columnCount, (x) =>
				{
					// Counts each column locally and adds the total once with Interlocked, which
					// keeps the shared sum consistent across parallel columns.
					int pixels = 0;
					for (int y = 0; y < rowCount; y++)
					{
						// skip the no data cells
                        if (grid[x, y] != noDataValue)
                        {
                            // make the pixel color black if the it's elevation is within the wetting front
                            if (grid[x, y] <= elevation)
                            {
                                // Only cells at or below the elevation count; this panel has no
                                // reversed test.
                                gridNew[x, y] = 1;

                                pixels += 1;
                            }
                        }
                    }
					Interlocked.Add(ref submergedPixels, pixels);

                    // Based on the column index rather than on columns done, since columns finish
                    // in any order; with 400 columns, x = 100 gives 25. The second formula yields
                    // the same integer as the first.
                    if (100 * x / columnCount > progress)
                    {
                        progress = 1000 * x / columnCount / 10;
                        worker.ReportProgress(progress, "Calculating submerged region...");
                    }
                });

				surface.RasterDataType = RasterDataTypes.Int32;
				surface.SetGrid(gridNew);
				surface.ColorTableList = null;
				surface.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();

				// Submerged cells times CellArea; 300 cells of 4 square units give 1,200.
				submergedArea = submergedPixels * surface.CellArea;

				args.Result = new Tuple<double, RasterStore>(submergedArea, surface);
			};

			worker.RunWorkerCompleted += (s, args) => 
			{
				// a newer request has superseded this worker
				if (worker != _currentWorker)
					return;

				// get the result
				Tuple<double, RasterStore> result = (Tuple<double, RasterStore>)args.Result;

				// delete old permanent surface (if it exists) and add it in a more traditional form (discrete color balls)
				MapControl.DeleteRasterLayer(_wettingFrontLayerName);

				// Any earlier permanent layer has just been deleted by name, so this bitmap
				// replaces it.
				RasterStore resultSurface = result.Item2;
				resultSurface.ColorTableList = null;
				resultSurface.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();

				MapControl.AddRasterData(_wettingFrontLayerName, resultSurface.Envelope, BitmapHelpers.CreateBitmapUsingContinuousColors<RasterStore>(resultSurface));

				setOverlayOpacity();

				// mark that a permanent WettingFront has been created
				SurfaceExists = true;

				// The controls window exists by this point, since a run is started only by its
				// CreateWettingFront event.
				_windowWettingFrontControls.SubmergedArea = result.Item1;

				// Hides the indicator that was shown before the worker started.
				BusyIndicationStatus.ShowBusyIndicator = false;
            };

			worker.ProgressChanged += (s, args) => 
			{
				if (worker != _currentWorker)
					return;

				// The text is reassigned only when it differs, so repeated reports of the same
				// message leave it alone.
				string busyText = args.UserState.ToString();

				if (BusyIndicationStatus.BusyIndicatorText != busyText)
					BusyIndicationStatus.BusyIndicatorText = busyText;

				BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
			};

			// Shown on the UI thread before the worker starts; the completion handler hides it.
			BusyIndicationStatus.BusyIndicatorText = "Creating WettingFront...";
			BusyIndicationStatus.ShowBusyIndicator = true;

			worker.RunWorkerAsync();
		}

		private void setOverlayOpacity()
		{
			MapControl.SetLayerOpacity(_wettingFrontLayerName, SurfaceOpacity);
		}

		private void rasterStoresChanged()
		{
			//close everything
			if (RasterStores == null)
			{
				// Only the window and the flag are reset here; the map layer itself is not
				// deleted.
				SurfaceExists = false;
				if (_windowWettingFrontControls != null)
					if (_windowWettingFrontControls.IsLoaded)
						_windowWettingFrontControls.Close();
			}
		}

        private void sdInsert(SortedDictionary<double, Queue<Point<int>>> sd, double key, Point<int> point)
        {
            if (!sd.ContainsKey(key))
                sd.Add(key, new Queue<Point<int>>());

            sd[key].Enqueue(point);
        }

        #endregion

    }
}
