/*
 * Shows the guidance objects stored in an RCD folder, lets the user pick some, and turns the picks
 * into KML for preview, saving or import. On load the folder name is checked, then loadRcd reads
 * it on a BackgroundWorker. Each importable stream is opened and converted by a matching open*
 * helper into IEicObject models (AB lines, AB curve sets, adaptive curves, flag sets and surface
 * water track sets), which reach the UI thread as GuidancePaths. generateKml groups any list of
 * these models by client, farm and field into nested KML folders with styled placemarks and
 * polylines. The buttons run generateKml on the list view's selection and write the result to a
 * temp or user-chosen file. Import also records TempImportKmlFile and clears IsCancelled before
 * closing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Text;
using SharpKml.Engine;
using System;
using System.IO;
using System.Diagnostics;
using SharpKml.Dom;
using CommonLib.HelperCode;
using System.Windows.Media;
using JdEicHelpers;
using CommonLib;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.SpatialTools.Interfaces;
using System.Windows.Data;
using CommonLib.HelperCode.IO;
using System.ComponentModel;
using System.Collections.Concurrent;
using JohnDeere.EIC.Models.RCD.Enums;

namespace ControlGradeDesign
{
	public partial class WindowImportCurves : Window
	{
		/// <summary>
		/// Paths of KML files written for preview by buttonShowInGE_Click; buttonCancel_Click
		/// deletes every one of them before closing.
		/// </summary>
		private readonly List<string> _tempFiles = new List<string>();

		/// <summary>
		/// The caller passes the folder to read; nothing is validated or loaded until the Loaded
		/// event fires.
		/// </summary>
		public WindowImportCurves(string rcdFolder, bool isInPreviewMode)
		{
			this.InitializeComponent();
			this.RcdFolder = rcdFolder;
			this.IsInPreviewMode = isInPreviewMode;
			// Validation and the first load are deferred to Loaded, so the message box and Close
			// for a bad folder happen on a window that is already shown.
			this.Loaded += this.windowImportCurves_Loaded;
			// XAML bindings resolve against this window, so assigning GuidancePaths or RcdPath
			// updates the view directly.
			this.DataContext = this;
		}

		/// <summary>
		/// Host identifier passed to RcdHelpers.GetModelForPath with every folder that is read.
		/// </summary>
		private static readonly Guid HOSTID = new Guid("{c152f4c6-0838-4431-a189-66f1868a3162}");

		/// <summary>
		/// Dependency properties so bindings see changes; GuidancePaths stays null until the first
		/// background load completes.
		/// </summary>
		public static readonly DependencyProperty IsInPreviewModeProperty = DependencyProperty.Register(nameof(IsInPreviewMode), typeof(bool), typeof(WindowImportCurves), new PropertyMetadata(false));
		public static readonly DependencyProperty RcdPathProperty = DependencyProperty.Register(nameof(RcdPath), typeof(string), typeof(WindowImportCurves), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty GuidancePathsProperty = DependencyProperty.Register(nameof(GuidancePaths), typeof(ObservableCollection<IEicObject>), typeof(WindowImportCurves), new PropertyMetadata(null));



		public bool IsInPreviewMode
		{
			get { return (bool)this.GetValue(IsInPreviewModeProperty); }
			set { this.SetValue(IsInPreviewModeProperty, value); }
		}
		public string RcdPath
		{
			get { return (string)this.GetValue(RcdPathProperty); }
			set { this.SetValue(RcdPathProperty, value); }
		}
		public ObservableCollection<IEicObject> GuidancePaths
		{
			get { return (ObservableCollection<IEicObject>)this.GetValue(GuidancePathsProperty); }
			set	 { this.SetValue(GuidancePathsProperty, value); }
		}
		/// <summary>
		/// Folder chosen by the caller; it is copied into RcdPath only after it passes the name
		/// check in the Loaded handler.
		/// </summary>
		public string RcdFolder { get; set; }

		/// <summary>
		/// Set only by buttonImportSelection_Click to the KML file holding the selected objects;
		/// unlike preview files, this window never deletes it.
		/// </summary>
		public string TempImportKmlFile { get; set; }
		
		/// <summary>
		/// Fixed folder under the machine-wide application data folder, rebuilt on each read;
		/// nothing in this window creates it.
		/// </summary>
		public string SettingsPath
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRIROREN\RCD Curve\Settings"); }
		}

		List<IEicObject> _pathsToImport = new List<IEicObject>();

		public List<IEicObject> PathsToImport
		{
			get { return _pathsToImport; }
			set { _pathsToImport = value; }
		}

		/// <summary>
		/// Starts true so that any close other than a successful import, including the window's
		/// close box, reports cancellation.
		/// </summary>
		bool _isCancelled = true;

		public bool IsCancelled
		{
			get => _isCancelled;
			set => _isCancelled = value;
		}

		void windowImportCurves_Loaded(object sender, RoutedEventArgs e)
		{
			// DirectoryInfo.Name is the last path segment and the comparison is exact and
			// case-sensitive, so a folder ending in 'RCD' passes while one ending in 'rcd' fails.
			if (new DirectoryInfo(this.RcdFolder).Name != "RCD")
			{
				MessageBox.Show("The folder you select must be named 'RCD'.");
				this.Close();
			}
			else
			{
				// Only a folder that passed the check reaches RcdPath, which loadRcd and the
				// Refresh button read.
				this.RcdPath = this.RcdFolder;
				this.loadRcd(this.RcdPath);
			}

			// Runs after the load has only been started, so it does not wait for the worker to
			// finish.
			this._pathsToImport = new List<IEicObject>();
		}

		/// <summary>
		/// Both callers pass RcdPath, so the existence check and the folder handed to the worker
		/// are the same path. A missing folder shows a message and leaves the current list
		/// untouched.
		/// </summary>
		private void loadRcd(string rcdFolder)
		{
			if (!Directory.Exists(this.RcdPath))
			{
				MessageBox.Show(this.RcdPath, "Sorry, the path does not exist");
				return;
			}

			// Added a busy indicator to provide visual feedback to consumer that something is actually happening in the background thread and not to click a button multiple times thinking nothing is happening
			this.xctkBusyIndicator.IsBusy = true;

			// The read runs on a thread-pool thread so the window stays responsive;
			// RunWorkerCompleted is raised back on the UI thread that called RunWorkerAsync, where
			// UI elements may be set.
			BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };

			worker.DoWork += (sender, e) =>
			 {
				 // Builds the card model for the folder; every stream below is reached through
				 // this model.
				 RcdCardModel model = RcdHelpers.GetModelForPath(rcdFolder, HOSTID);
			
				 // Doing this for import/export streams...I'm not familiar with other stream types and the guidance here may not apply
				 ISetupStream setupStream = model.SetupStream;
				 if (setupStream != null)
				 {
					 // The setup stream is imported before any data stream and released only after
					 // the loop, so it stays open while every stream is read.
					 setupStream.Import();
				 }

				 // All streams are walked, but only those also returned as importable are
				 // converted; the rest are passed over without error.
				 IList<IRcdStream> importableStreams = model.GetAllImportableStreams();
				 IList<IRcdStream> streams = model.GetAllStreams();

				 // The bag's enumeration order is not insertion order, so the list shown is
				 // unordered until a column header is clicked.
				 ConcurrentBag<IEicObject> paths = new ConcurrentBag<IEicObject>();
				 foreach (IRcdStream stream in streams)
				 {
					 if (importableStreams.Contains(stream))
					 {
						 switch (stream.Type)
						 {
							 // AB track streams produce nothing; continue moves straight to the
							 // next stream.
							 case TargetStreamType.ABTrackStream:
								 continue;

							 // Field AB curve streams go to the overload that imports, converts
							 // and releases the stream itself.
							 case TargetStreamType.ABCurveStream:
								 foreach (var path in openABCurveStream(stream as IFieldABCurveStream))
								 {
									 paths.Add(path);
								 }

								 break;

							 case TargetStreamType.FlagStream:
								 // Only flag streams with at least one session layer produce a
								 // set. LastModified is overwritten per segment, so the set ends
								 // with the last segment's time.
								 var flagStream = stream as IFieldFlagStream;
								 flagStream.Import();
								 if (flagStream.FlagSessionLayers.Count > 0)
								 {
									 var flagSet = new FlagCurveSet(flagStream.Field.Farm.Client.Name, flagStream.Field.Farm.Name, flagStream.Field.Name, flagStream.Alias);
									 foreach (var flagSegment in flagStream.FlagSessionLayers)
									 {

										 flagSet.LastModified = flagSegment.LastModified;
										 // Each flag is placed at the West/South corner of its
										 // bounding rectangle, West as X and South as Y.
										 flagSet.Flags.Add((flagSegment.NamedFlag.Name, new System.Windows.Point(flagSegment.MBR.West, flagSegment.MBR.South)));
									 }

									 paths.Add(flagSet);
								 }

								 break;

							 case TargetStreamType.GuidancePatternExportStream:
								 // Field-scoped guidance streams name their objects after the
								 // stream's field, farm and client; each kind of content is
								 // converted only when its list is non-empty.
								 var importExportStream = stream as IFieldImportExportStream;
								 importExportStream.Import();
								 if (importExportStream.ABLines.Count > 0)
								 {
									 foreach (var path in openABLineList(importExportStream.Field.Farm.Client.Name, importExportStream.Field.Farm.Name, importExportStream.Field.Name, importExportStream.ABLines))
									 {
										 paths.Add(path);
									 }
								 }

								 if (importExportStream.CircleTracks.Count > 0)
								 {
									 openCircleTrackList(importExportStream.Field.Farm.Client.Name, importExportStream.Field.Farm.Name, importExportStream.Field.Name, importExportStream.CircleTracks);
								 }

								 if (importExportStream.CurvedTrackLines.Count > 0)
								 {
									 foreach (var path in openCurvedTrackLineList(importExportStream.Field.Farm.Client.Name, importExportStream.Field.Farm.Name, importExportStream.Field.Name, importExportStream.CurvedTrackLines))
									 {
										 paths.Add(path);
									 }
								 }

								 if (importExportStream.Boundary != null)
								 {
									 processBoundary(importExportStream.Boundary);
								 }

								 break;

							 case TargetStreamType.GuidancePatternActiveStream:
								 // Global streams have no field, so fixed 'Global Client', 'Global
								 // Farm' and 'Global Field' names are used; these also become the
								 // KML folder names.
								 var globalStream = stream as IGlobalStream;
								 globalStream.Import();
								 if (globalStream.ABLines.Count > 0)
								 {
									 foreach (var path in openABLineList("Global Client", "Global Farm", "Global Field", globalStream.ABLines))
									 {
										 paths.Add(path);
									 }
								 }

								 if (globalStream.CircleTracks.Count > 0)
								 {
									 openCircleTrackList("Global Client", "Global Farm", "Global Field", globalStream.CircleTracks);
								 }

								 if (globalStream.CurvedTrackLines.Count > 0)
								 {
									 foreach (var path in openCurvedTrackLineList("Global Client", "Global Farm", "Global Field", globalStream.CurvedTrackLines))
									 {
										 paths.Add(path);
									 }
								 }

								 break;
							 case TargetStreamType.ABCurvesActiveStream:
								 // Global AB curve streams resolve to the IGlobalABCurveStream
								 // overload, which uses the fixed global names.
								 foreach (var path in openABCurveStream(stream as IGlobalABCurveStream))
								 {
									 paths.Add(path);
								 }

								 break;
							 case TargetStreamType.SurfaceWaterManagementStream:
								 // Surface water streams yield ditch and levee track sets; their
								 // survey data is written to disk along the way.
								 foreach (var path in openSwmTrackStream(stream as ISurfaceWaterManagementStream))
								 {
									 paths.Add(path);
								 }

								 break;
						 }
					 }
				 }
				 if (setupStream != null)
				 {
					 setupStream.Release();
				 }

				 // Copied into a List so the completion handler can cast Result back to
				 // List<IEicObject>.
				 e.Result = new List<IEicObject>(paths);
			 };

			worker.RunWorkerCompleted += (sender, e) =>
			{
				// When DoWork throws, the exception arrives in Error and reading Result would
				// rethrow it, so Error is checked first; the previous list stays on screen.
				if (e.Error != null)
				{
					Telemetry.TrackException(e.Error);
					MessageBox.Show("An error has occured. Details: " + e.Error.Message);
				}
				else
				{
					// A new collection replaces the old one, so Refresh discards earlier results
					// instead of appending to them.
					this.GuidancePaths = new ObservableCollection<IEicObject>(e.Result as List<IEicObject>);
				}

				// Cleared on both success and error so the window is usable again.
				this.xctkBusyIndicator.IsBusy = false;
			};

			worker.RunWorkerAsync();
		}

		/// <summary>
		/// The conversion reads ABCurves and their shape layers, so it runs between the stream's
		/// Import and Release.
		/// </summary>
		private static List<IGuidancePath> openABCurveStream(IGlobalABCurveStream stream)
		{
			stream.Import();
			var ret = openABCurveStream("Global Client", "Global Farm", "Global Field", stream.ABCurves);
			stream.Release();
			return ret;
		}

		/// <summary>
		/// Same as the global overload, but names come from the stream's field, farm and client.
		/// </summary>
		private static List<IGuidancePath> openABCurveStream(IFieldABCurveStream stream)
		{
			stream.Import();
			var ret = openABCurveStream(stream.Field.Farm.Client.Name, stream.Field.Farm.Name, stream.Field.Name, stream.ABCurves);
			stream.Release();
			return ret;
		}

		/// <summary>
		/// Converts each AB line into an ABLine model, replacing blank names with 'Unnamed …'
		/// placeholders. Longitude becomes X and latitude Y, shift components are read in their own
		/// source unit, and the tram line attribute is copied only when the source has one. An
		/// empty input gives an empty list.
		/// </summary>
		private static List<IGuidancePath> openABLineList(string client, string farm, string field, IList<IABLine> paths)
		{
			List<IGuidancePath> retList = new List<IGuidancePath>(paths.Count);
			foreach (var path in paths)
			{
				ABLine abLine = new ABLine
				{
					Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
					Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
					Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
					Name = string.IsNullOrWhiteSpace(path.Name) ? "Unnamed path" : path.Name,
					Active = path.Active,
					SaveMethod = path.SaveMethod.ToString(),
					APoint = new XYZPoint(path.APoint.Longitude, path.APoint.Latitude),
					BPoint = new XYZPoint(path.BPoint.Longitude, path.BPoint.Latitude),
					Heading = path.Heading.TargetValue,
					EastShiftComponent = path.EastShiftComponent.GetValue(path.EastShiftComponent.SourceUnitOfMeasure),
					NorthShiftComponent = path.NorthShiftComponent.GetValue(path.NorthShiftComponent.SourceUnitOfMeasure),

					LastModified = path.LastModified

				};
				if (path.TramLineAttribute != null)
				{
					abLine.TramLineAttribute = new TramLineAttribute(path.TramLineAttribute.TramOffset, path.TramLineAttribute.TramSpacing);
				}

				retList.Add(abLine);
			}

			return retList;
		}

		private static void openCircleTrackList(string client, string farm, string field, IList<ICircleTrack> paths)
		{
			foreach (var path in paths)
			{
			}
		}

		/// <summary>
		/// Each curved track becomes an AdaptiveCurveSet; a track with no shape layer is left out
		/// of the result entirely. Curve points are offsets added to the reference point, e.g.
		/// RefPoint (10.0, 50.0) with offset (0.002, -0.001) gives (10.002, 49.999).
		/// </summary>
		private static List<IGuidancePath> openCurvedTrackLineList(string client, string farm, string field, IList<ICurvedTrackLine> paths)
		{
			var ret = new List<IGuidancePath>();
			foreach (var path in paths)
			{
				AdaptiveCurveSet acs = new AdaptiveCurveSet
				{
					Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
					Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
					Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
					Name = string.IsNullOrWhiteSpace(path.Name) ? "Unnamed path" : path.Name,
					FileName = path.FileName,
					GeometryType = path.GeometryType.ToString(),
					SignalType = path.SignalType == null ? "dtiSignalTypeUnknown" : path.SignalType.ToString(),
					RefPoint = new XYZPoint(path.RefPoint.Longitude.SourceValue,path.RefPoint.Latitude.SourceValue),
					EastShiftComponent = path.EastShiftComponent.GetValue(path.EastShiftComponent.SourceUnitOfMeasure),
					NorthShiftComponent = path.NorthShiftComponent.GetValue(path.NorthShiftComponent.SourceUnitOfMeasure),

					LastModified = path.LastModified
				};
				// Points from every shape go into one flat Curve list, so separate shapes are
				// joined into a single polyline.
				var shapeIterator = path.ShapeLayer;
				if (shapeIterator != null)
				{
					acs.ShapeCount = shapeIterator.ShapeCount;
					shapeIterator.ResetShapeCursor();
					acs.Curve = new List<XYZPoint>();
					StringBuilder sb = new StringBuilder();
					int shapeCtr = 0;
					while (shapeIterator.MoveToNextShape())
					{
						shapeCtr++;
						int pointCtr = 0;
						shapeIterator.CurrentShape.CurrentPart.ResetPointCursor();
						while (shapeIterator.CurrentShape.CurrentPart.MoveToNextPoint())
						{
							pointCtr++;
							// A point is kept only when neither coordinate equals -999.9; a point
							// with just one such coordinate is dropped too.
							if (shapeIterator.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue != -999.9 &&
								shapeIterator.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue != -999.9)
							{
								var yVal = shapeIterator.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue;
								var xVal = shapeIterator.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue;
								XYZPoint point = new XYZPoint(acs.RefPoint.X + xVal, acs.RefPoint.Y + yVal);
								acs.Curve.Add(point);
								sb.AppendLine($"{point.X},{point.Y},{path.Slope.Value}");
							}
						}
					}

					ret.Add(acs);
				}
			}

			return ret;
		}

		/// <summary>
		/// Converts each AB curve through the single-curve overload, keeping input order.
		/// </summary>
		private static List<IGuidancePath> openABCurveStream(string client, string farm, string field, IList<IABCurve> curves)
		{
			List<IGuidancePath> retList = new List<IGuidancePath>(curves.Count);
			foreach (var path in curves)
			{
				var curveSet = openABCurveStream(client, farm, field, path);
				retList.Add(curveSet);
			}

			return retList;
		}

		/// <summary>
		/// Builds one ABCurveSet with the same 'Unnamed …' defaults as AB lines. Its geometry comes
		/// from the shape layer, where each shape point is an offset from the A point's target
		/// values.
		/// </summary>
		private static ABCurveSet openABCurveStream(string client, string farm, string field, IABCurve path)
		{
			ABCurveSet curveSet = new ABCurveSet
			{
				Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
				Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
				Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
				Name = string.IsNullOrWhiteSpace(path.Name) ? "Unnamed path" : path.Name,
				FileName = path.FileName,
				GeometryType = path.GeometryType.ToString(),
				SignalType = path.SignalType == null ? "dtiSignalTypeUnknown" : path.SignalType.ToString(),
				NumberOfSegments = path.NumberOfSegments,
				APoint = new XYZPoint(path.APoint.Longitude.SourceValue, path.APoint.Latitude.SourceValue),
				BPoint = new XYZPoint(path.BPoint.Longitude.SourceValue, path.BPoint.Latitude.SourceValue),
				Heading = path.Heading.TargetValue,
				EastShiftComponent = path.EastShiftComponent.GetValue(path.EastShiftComponent.SourceUnitOfMeasure),
				NorthShiftComponent = path.NorthShiftComponent.GetValue(path.NorthShiftComponent.SourceUnitOfMeasure),

				LastModified = path.LastModified
			};
			if (path.TramLineAttribute != null)
			{
				curveSet.TramLineAttribute = new TramLineAttribute(path.TramLineAttribute.TramOffset, path.TramLineAttribute.TramSpacing);
			}

			var shapeIterator = path.ShapeLayer;
			// ShapeCount is recorded whether or not any shape is present.
			curveSet.ShapeCount = shapeIterator.ShapeCount;
			// The cursor is tested before ResetShapeCursor; when no shape is current, the center
			// curve is just the A and B points, taken from their target values.
			if (shapeIterator.CurrentShape == null)
			{
				// No shapes found; this could mean it is just a straight path.
				curveSet.CenterCurve = new List<XYZPoint>
					{
						new XYZPoint(path.APoint.Longitude.TargetValue, path.APoint.Latitude.TargetValue),
						new XYZPoint(path.BPoint.Longitude.TargetValue, path.BPoint.Latitude.TargetValue)
					};
			}
			else
			{
				shapeIterator.ResetShapeCursor();
				// setIndex is a state machine kept across all shapes: 1 fills LeftCurves, 2
				// RightCurves, 3 CenterCurve. In sets 1 and 2 a (0, 0) offset opens a new
				// sub-curve and (-999.9, -999.9) moves to the next set; other points join the
				// latest sub-curve. E.g.
				// (0,0),(1,2),(-999.9,-999.9),(0,0),(3,4),(-999.9,-999.9),(5,6),(-999.9,-999.9)
				// gives left [A+(1,2)], right [A+(3,4)], center [A+(5,6)].
				var setIndex = 1;
				while (shapeIterator.MoveToNextShape())
				{
					if (shapeIterator.CurrentShape.PartCount == 1)
					{
						var shapeType = shapeIterator.CurrentShape.ShapeType;
					}
					// Only the shape's current part is read; its point cursor is reset so reading
					// starts at its first point.
					shapeIterator.CurrentShape.CurrentPart.ResetPointCursor();
					while (shapeIterator.CurrentShape.CurrentPart.MoveToNextPoint())
					{
						// The raw offset is kept apart because the markers are tested on it, not
						// on the shifted position.
						XYZPoint targetScaledPoint = new XYZPoint(shapeIterator.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, shapeIterator.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue);
						XYZPoint point = new XYZPoint(path.APoint.Longitude.TargetValue + shapeIterator.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, path.APoint.Latitude.TargetValue + shapeIterator.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue);
						switch (setIndex)
						{
							case 1:
								if (curveSet.LeftCurves == null)
								{
									curveSet.LeftCurves = new List<List<XYZPoint>>();
								}

								if (targetScaledPoint.X == 0 && targetScaledPoint.Y == 0)
								{
									curveSet.LeftCurves.Add(new List<XYZPoint>());
								}
								else if (targetScaledPoint.X == -999.9 && targetScaledPoint.Y == -999.9)
								{
									setIndex++;
								}
								else
								{
									// Requires a (0, 0) marker to have opened a sub-curve first; a
									// plain point arriving while LeftCurves is empty indexes -1
									// and throws.
									curveSet.LeftCurves[curveSet.LeftCurves.Count - 1].Add(point);
								}
								break;

							case 2:
								if (curveSet.RightCurves == null)
								{
									curveSet.RightCurves = new List<List<XYZPoint>>();
								}

								if (targetScaledPoint.X == 0 && targetScaledPoint.Y == 0)
								{
									curveSet.RightCurves.Add(new List<XYZPoint>());
								}
								else if (targetScaledPoint.X == -999.9 && targetScaledPoint.Y == -999.9)
								{
									setIndex++;
								}
								else
								{
									// Same rule as the left set: a (0, 0) marker must open a right
									// sub-curve before any plain point.
									curveSet.RightCurves[curveSet.RightCurves.Count - 1].Add(point);
								}
								break;

							case 3:
								if (curveSet.CenterCurve == null)
								{
									curveSet.CenterCurve = new List<XYZPoint>();
								}

								// The center set has no (0, 0) marker; its closing marker moves
								// setIndex to 4.
								if (targetScaledPoint.X == -999.9 && targetScaledPoint.Y == -999.9)
								{
									setIndex++;
								}
								else
								{
									curveSet.CenterCurve.Add(point);
								}
								break;

							default:
								// Any point after the center set's closing marker lands here, and
								// the exception fails the whole background load, which the
								// completion handler then reports.
								throw new Exception("Unknown set index on AB Curve");
						}
					}
				}
			}
			return curveSet;
		}

		/// <summary>
		/// Client, farm and field come from the first entry of each Setup list, so the setup must
		/// hold at least one of each. Ditch and levee tracks each become one SwmCurveSet, while
		/// survey data is written to a text file rather than returned.
		/// </summary>
		private static List<IGuidancePath> openSwmTrackStream(ISurfaceWaterManagementStream stream)
		{
			stream.Import();
			var pathList = new List<IGuidancePath>();
			string client = stream.Setup.Clients[0].Name;
			string farm = stream.Setup.Farms[0].Name;
			string field = stream.Setup.Fields[0].Name;
			if (stream.DitchTrack != null)
			{
				pathList.AddRange(openSwmDitchTrack(client, farm, field, stream.DitchTrack));
			}

			if (stream.LeveeTrack != null)
			{
				pathList.AddRange(openSwmLeveeTrack(client, farm, field, stream.LeveeTrack));
			}

			var bench = stream.BenchmarkElevationData;

			if (stream.SurveyData != null)
			{
				openSwmSurveyData(client, farm, field, stream.SurveyData);
			}

			// Release comes after all three readers, since each reads from the imported stream.
			stream.Release();
			return pathList;
		}

		private static List<IGuidancePath> openSwmDitchTrack(string client, string farm, string field, IDitchTrack path)
		{
			var retList = new List<IGuidancePath>();
			SwmCurveSet curveSet = new SwmCurveSet("Ditch Tracks")
			{
				Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
				Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
				Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
				LastModified = path.LastModified,
				Name = $"[{"Ditch Tracks"}]",
				FileName = path.FileName,
				RefPoint = new XYZPoint(path.RefPoint.Longitude.SourceValue,path.RefPoint.Latitude.SourceValue),
				GeometryType = path.GeometryType.ToString(),
				SignalType = path.SignalType == null ? "dtiSignalTypeUnknown" : path.SignalType.ToString(),
			};
			var shapeIterator = path.ShapeLayer;
			curveSet.ShapeCount = shapeIterator.ShapeCount;
			// One Track per shape is expected; the capacity uses ShapeCount cast to int.
			curveSet.Tracks = new List<IAbLine>((int)curveSet.ShapeCount);
			shapeIterator.ResetShapeCursor();
			// sectionIndex pairs the n-th shape with TrackData[n], so shape order must match
			// TrackData and there must be at least as many TrackData entries as shapes.
			var sectionIndex = 0;
			while (shapeIterator.MoveToNextShape())
			{
				// Slope is a byte array of packed 4-byte floats, decoded with BitConverter in the
				// machine's byte order; 12 bytes give three values. Every track in the set reads
				// the same slope array.
				var slopeValues = path.Slope.Value;
				var values = new List<float>();
				for (int offset = 0; offset < slopeValues.Length; offset += 4)
				{
					values.Add(BitConverter.ToSingle(slopeValues, offset));
				}


				Track t = new Track
				{
					Name = string.IsNullOrWhiteSpace(path.TrackData[sectionIndex].Name) ? "Unnamed path" : path.TrackData[sectionIndex].Name,
					NumberOfSegments = path.TrackData[sectionIndex].NumberOfSegments,
					APoint = new XYZPoint(path.TrackData[sectionIndex].APoint.Longitude.SourceValue, path.TrackData[sectionIndex].APoint.Latitude.SourceValue),
					BPoint = new XYZPoint(path.TrackData[sectionIndex].BPoint.Longitude.SourceValue, path.TrackData[sectionIndex].BPoint.Latitude.SourceValue),
					Heading = path.TrackData[sectionIndex].Heading.TargetValue,
					EastShiftComponent = path.TrackData[sectionIndex].EastShiftComponent.GetValue(path.TrackData[sectionIndex].EastShiftComponent.SourceUnitOfMeasure),
					NorthShiftComponent = path.TrackData[sectionIndex].NorthShiftComponent.GetValue(path.TrackData[sectionIndex].NorthShiftComponent.SourceUnitOfMeasure),
				};

				if (shapeIterator.CurrentShape.PartCount == 1)
				{
					var shapeType = shapeIterator.CurrentShape.ShapeType;
				}
				shapeIterator.CurrentShape.ResetPartCursor();
				while (shapeIterator.CurrentShape.MoveToNextPart())
				{
					// pointCtr restarts for each part, so point n of every part gets slope value n
					// as its Z; a part with more points than decoded values throws.
					int pointCtr = 0;
					shapeIterator.CurrentShape.CurrentPart.ResetPointCursor();
					while (shapeIterator.CurrentShape.CurrentPart.MoveToNextPoint())
					{
						XYZPoint targetScaledPoint = new XYZPoint(shapeIterator.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, shapeIterator.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue);
						// Position is the track's A point (target values) plus the shape offset,
						// with the slope value as Z.
						XYZPoint point = new XYZPoint(path.TrackData[sectionIndex].APoint.Longitude.TargetValue + shapeIterator.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, path.TrackData[sectionIndex].APoint.Latitude.TargetValue + shapeIterator.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue, values[pointCtr]);
						if (t.Path == null)
						{
							t.Path = new List<XYZPoint>();
						}
						t.Path.Add(point);
						pointCtr++;
					}
				}
				// Tracks are added in shape order, and sectionIndex advances once per shape even
				// when a shape has no points.
				curveSet.Tracks.Add(t);
				sectionIndex++;
			}
			retList.Add(curveSet);

			return retList;
		}

		/// <summary>
		/// Same walk as the ditch conversion but without slope values, so levee points carry no Z.
		/// </summary>
		private static List<IGuidancePath> openSwmLeveeTrack(string client, string farm, string field, ILeveeTrack path)
		{
			var retList = new List<IGuidancePath>();
			SwmCurveSet curveSet = new SwmCurveSet("Levee Tracks")
			{
				Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
				Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
				Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
				LastModified = path.LastModified,
				Name = $"[{"Levee Tracks"}]",
				FileName = path.FileName,
				RefPoint = new XYZPoint(path.RefPoint.Longitude.SourceValue, path.RefPoint.Latitude.SourceValue),
				GeometryType = path.GeometryType.ToString(),
				SignalType = path.SignalType == null ? "dtiSignalTypeUnknown" : path.SignalType.ToString(),
			};
			var shapeIterator = path.ShapeLayer;
			curveSet.ShapeCount = shapeIterator.ShapeCount;
			curveSet.Tracks = new List<IAbLine>((int)curveSet.ShapeCount);
			shapeIterator.ResetShapeCursor();
			var sectionIndex = 0;
			while (shapeIterator.MoveToNextShape())
			{

				Track t = new Track
				{
					Name = string.IsNullOrWhiteSpace(path.TrackData[sectionIndex].Name) ? "Unnamed path" : path.TrackData[sectionIndex].Name,
					NumberOfSegments = path.TrackData[sectionIndex].NumberOfSegments,
					APoint = new XYZPoint(path.TrackData[sectionIndex].APoint.Longitude.SourceValue, path.TrackData[sectionIndex].APoint.Latitude.SourceValue),
					BPoint = new XYZPoint(path.TrackData[sectionIndex].BPoint.Longitude.SourceValue, path.TrackData[sectionIndex].BPoint.Latitude.SourceValue),
					Heading = path.TrackData[sectionIndex].Heading.TargetValue,
					EastShiftComponent = path.TrackData[sectionIndex].EastShiftComponent.GetValue(path.TrackData[sectionIndex].EastShiftComponent.SourceUnitOfMeasure),
					NorthShiftComponent = path.TrackData[sectionIndex].NorthShiftComponent.GetValue(path.TrackData[sectionIndex].NorthShiftComponent.SourceUnitOfMeasure),
				};

				if (shapeIterator.CurrentShape.PartCount == 1)
				{
					var shapeType = shapeIterator.CurrentShape.ShapeType;
				}
				shapeIterator.CurrentShape.ResetPartCursor();
				while (shapeIterator.CurrentShape.MoveToNextPart())
				{
					shapeIterator.CurrentShape.CurrentPart.ResetPointCursor();
					while (shapeIterator.CurrentShape.CurrentPart.MoveToNextPoint())
					{
						XYZPoint targetScaledPoint = new XYZPoint(shapeIterator.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, shapeIterator.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue);
						XYZPoint point = new XYZPoint(path.TrackData[sectionIndex].APoint.Longitude.TargetValue + shapeIterator.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, path.TrackData[sectionIndex].APoint.Latitude.TargetValue + shapeIterator.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue);
						if (t.Path == null)
						{
							t.Path = new List<XYZPoint>();
						}
						t.Path.Add(point);
					}
				}
				curveSet.Tracks.Add(t);
				sectionIndex++;
			}
			retList.Add(curveSet);

			return retList;
		}

		/// <summary>
		/// Writes the survey points to a text file. The file has a header with client, farm, field
		/// and layer descriptors, then one 'x,y,z,unit,quality' line per point. Quality is 0 when
		/// there is no elevation-quality value.
		/// </summary>
		private static void openSwmSurveyData(string client, string farm, string field, ISurveyData data)
		{
			ISpatialShapeLayer shapeIterator = data.ShapeLayer;
			shapeIterator.ResetShapeCursor();
			StringBuilder sb = new StringBuilder();

			sb.AppendLine("==================================================================================");
			sb.AppendLine($"client: {client}");
			sb.AppendLine($"farm: {farm}");
			sb.AppendLine($"field: {field}");
			sb.AppendLine($"{data.GeometryType.ToString()}");
			sb.AppendLine($"{data.SignalType.ToString()}");
			sb.AppendLine($"{data.SpatialLayer.SpatialLayerType.ToString()}");
			sb.AppendLine($"{data.SpatialLayer.TargetUnitOfMeasure.ToString()}");

			var shpLayer = data.ShapeLayer as DefPointShapeLayer;

			sb.AppendLine($"{shpLayer.ToString()}");

			// Walks every part of every shape, unlike the AB curve reader, which reads only each
			// shape's current part.
			while (shapeIterator.MoveToNextShape())
			{
				shapeIterator.CurrentShape.ResetPartCursor();
				while (shapeIterator.CurrentShape.MoveToNextPart())
				{
					shapeIterator.CurrentShape.CurrentPart.ResetPointCursor();
					while (shapeIterator.CurrentShape.CurrentPart.MoveToNextPoint())
					{
						IPoint point = shapeIterator.CurrentShape.CurrentPart.CurrentPoint;
						var x = point.X.SourceValue;
						var y = point.Y.SourceValue;
						// Z and its unit label are read from the survey data on every point rather
						// than from the point itself.
						var z = data.ElevationSpatialValue.Value.SourceValue;
						var zLabel = data.ElevationSpatialValue.Value.SourceUnitLabel;
						var quality = data.ElevationQualitySpatialValue != null ? data.ElevationQualitySpatialValue.Value : (byte)0;
						sb.AppendLine($"{x},{y},{z},{zLabel},{quality}");
					}
				}
			}
			// Files go to an RCDElevations folder under the user's temp path, which is created if
			// missing.
			var path = Path.Combine(Path.GetTempPath(), @"RCDElevations");
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			// The new GUID in the name means every read writes a fresh file, so refreshing the
			// window adds files rather than overwriting them.
			System.IO.File.WriteAllText(Path.Combine(path, $"{toFileNamePart(client)}_{toFileNamePart(farm)}_{toFileNamePart(field)}_{Guid.NewGuid().ToString()}.txt"), sb.ToString());

		}

		/// <summary>
		/// Turns a name into a file-name fragment: null gives an empty string and each invalid
		/// file-name character becomes '_', e.g. 'North/East' becomes 'North_East'.
		/// </summary>
		private static string toFileNamePart(string value)
		{
			if (value == null)
			{
				return string.Empty;
			}

			char[] invalidChars = Path.GetInvalidFileNameChars();
			return new string(value.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
		}

		private static void processBoundary(IBoundary boundary)
		{
			ISpatialShapeLayer shapeIterator = boundary.ShapeLayer;
			shapeIterator.ResetShapeCursor();
			while (shapeIterator.MoveToNextShape())
			{
				//// This is given from the 'POLYGON_TYPE' columm in the [bdr].[shp] file
				//// NONE = 0,
				//// COMBINE = 1,
				//// REMOVE = 2,
				//// NOPASS = 3,
				//// BACKTRACK = 4,
				//// UNKNOWN = 5
				switch (boundary.SpatialColumns[BoundaryColumnType.PolygonType].Value)
				{
					case 0:
						break;
					case 1:
						break;
					case 2:
						break;
					case 3:
						break;
					case 4:
						break;
					case 5:
						break;
				}
				IShape currentShape = shapeIterator.CurrentShape;
				currentShape.ResetPartCursor();
				while (currentShape.MoveToNextPart())
				{
					IPart currentPart = currentShape.CurrentPart;
					currentPart.ResetPointCursor();
					while (currentPart.MoveToNextPoint())
					{
						IPoint currentPoint = currentPart.CurrentPoint;
						var x = currentPoint.X;
						var y = currentPoint.Y;
					}
				}
			}
		}

		/// <summary>
		/// Builds KML from any list of objects; null or empty input returns null, which callers
		/// report as 'KML file is null!'.
		/// </summary>
		private static KmlFile generateKml(List<IEicObject> eicObjects)
		{
			if (eicObjects == null || eicObjects.Count == 0)
			{
				return null;
			}

			// Groups objects client → farm → field using exact, case-sensitive string keys, so
			// 'Farm A' and 'farm a' become separate folders. The nested ifs create each missing
			// level the first time a name appears.
			var pathDict = new Dictionary<string, Dictionary<string, Dictionary<string, List<IEicObject>>>>();
			foreach (var eicObject in eicObjects)
			{
				if (pathDict.ContainsKey(eicObject.Client))
				{
					if (pathDict[eicObject.Client].ContainsKey(eicObject.Farm))
					{
						if (pathDict[eicObject.Client][eicObject.Farm].ContainsKey(eicObject.Field))
						{
							pathDict[eicObject.Client][eicObject.Farm][eicObject.Field].Add(eicObject);
						}
						else
						{
							pathDict[eicObject.Client][eicObject.Farm].Add(eicObject.Field, new List<IEicObject> { eicObject });
						}
					}
					else
					{
						var fieldDict = new Dictionary<string, List<IEicObject>>
						{
							{ eicObject.Field, new List<IEicObject> { eicObject } }
						};
						pathDict[eicObject.Client].Add(eicObject.Farm, fieldDict);
					}
				}
				else
				{
					var fieldDict = new Dictionary<string, List<IEicObject>>
					{
						{ eicObject.Field, new List<IEicObject> { eicObject } }
					};
					var farmDict = new Dictionary<string, Dictionary<string, List<IEicObject>>>
					{
						{ eicObject.Farm, fieldDict }
					};
					pathDict.Add(eicObject.Client, farmDict);
				}
			}

			// The document's author entry carries the application name and version from Telemetry.
			Document document = new Document
			{
				Name = $"{CommonLib.Telemetry.ApplicationName.Description()}RCD Objects",
				AtomAuthor = new SharpKml.Dom.Atom.Author { Name = $"{CommonLib.Telemetry.ApplicationName.ToString()} v::{CommonLib.Telemetry.SoftwareVersion}"},
				Description = new Description { Text = "Powered by <a href=\"https://www.solrora.example\">SOLRORA</a>. <br/>" },
				GXBalloonVisibility = true
			};
			// Four line styles are registered once on the document and referenced by Id from the
			// polylines below.
			SharpKml.Dom.Style leftCurveStyle = new SharpKml.Dom.Style
			{
				Id = "leftCurveStyle",
				Line = new LineStyle
				{
					Color = new SharpKml.Base.Color32(255, 0, 0, 255) // Red
				}
			};
			document.AddStyle(leftCurveStyle);

			SharpKml.Dom.Style rightCurveStyle = new SharpKml.Dom.Style
			{
				Id = "rightCurveStyle",
				Line = new LineStyle
				{
					Color = new SharpKml.Base.Color32(255, 0, 255, 0) // Green
				}
			};
			document.AddStyle(rightCurveStyle);

			SharpKml.Dom.Style centerCurveStyle = new SharpKml.Dom.Style
			{
				Id = "centerCurveStyle",
				Line = new LineStyle
				{
					Color = new SharpKml.Base.Color32(255, 255, 0, 0) // Blue
				}
			};
			document.AddStyle(centerCurveStyle);

			SharpKml.Dom.Style pathStyle = new SharpKml.Dom.Style
			{
				Id = "logPathStyle",
				Line = new LineStyle
				{
					Width = 5.0,
					Color = new SharpKml.Base.Color32(255, 0, 255, 255) // Yellow
				}
			};
			document.AddStyle(pathStyle);



			// The folder tree mirrors the grouping: document, client, farm, field, then one folder
			// per object named after the object.
			foreach (var client in pathDict.Keys)
			{
				var sysClient = new Folder { Name = client };
				document.AddFeature(sysClient);

				foreach (var farm in pathDict[client].Keys)
				{
					var sysFarm = new Folder { Name = farm };
					sysClient.AddFeature(sysFarm);
					foreach (var field in pathDict[client][farm].Keys)
					{
						var sysField = new Folder { Name = field };
						sysFarm.AddFeature(sysField);
						foreach (var eicObject in pathDict[client][farm][field])
						{
							var sysObject = new Folder { Name = eicObject.Name };
							sysField.AddFeature(sysObject);
							// The type tests are separate ifs, not else-ifs, so an object matching
							// more than one type gets every matching section.
							if (eicObject is FlagCurveSet set)
							{
								foreach (var flag in set.Flags)
								{
									var flagMarker = SharpKmlHelpers.KmlIo.CreatePointPlacemark(flag.Item2, flag.Item1, "abPointStyle");
									sysObject.AddFeature(flagMarker);
								}
							}
							if (eicObject is ABLine line)
							{
								// An AB line is drawn as A and B placemarks plus a two-point
								// polyline in the center style.
								var aPoint = SharpKmlHelpers.KmlIo.CreatePointPlacemark(line.APoint.ToPoint(), $"A. {line.Name}", "abPointStyle");
								var bPoint = SharpKmlHelpers.KmlIo.CreatePointPlacemark(line.BPoint.ToPoint(), $"B. {line.Name}", "abPointStyle");
								sysObject.AddFeature(aPoint);
								sysObject.AddFeature(bPoint);
								sysObject.Description = new Description { Text = "AB Line" };
								if (eicObject is ABLine path)
								{
									var pLinePath = new List<System.Windows.Point> { path.APoint.ToPoint(), path.BPoint.ToPoint()};
									var pPath = SharpKmlHelpers.KmlIo.CreatePolylinePlacemark(pLinePath, eicObject.Name, centerCurveStyle.Id);
									sysObject.AddFeature(pPath);
								}
							}
							if (eicObject is AdaptiveCurveSet acs)
							{
								sysObject.Description = new Description { Text = "Adaptive Curve" };
								var refPoint = SharpKmlHelpers.KmlIo.CreatePointPlacemark(acs.RefPoint.ToPoint(), $"Ref. {acs.Name}", "abPointStyle");
								sysObject.AddFeature(refPoint);
								// A polyline needs at least two points, so a one-point curve shows
								// only its reference placemark.
								if (acs.Curve.Count > 1)
								{
									var pPath = SharpKmlHelpers.KmlIo.CreatePolylinePlacemark(acs.Curve.Select(p => p.ToPoint()).ToList(), eicObject.Name, centerCurveStyle.Id);
									sysObject.AddFeature(pPath);
								}
							}
							if (eicObject is ABCurveSet set2)
							{
								sysObject.Description = new Description { Text = "AB Curve" };
								var aPoint = SharpKmlHelpers.KmlIo.CreatePointPlacemark(set2.APoint.ToPoint(), $"A. {set2.Name}", "abPointStyle");
								var bPoint = SharpKmlHelpers.KmlIo.CreatePointPlacemark(set2.BPoint.ToPoint(), $"B. {set2.Name}", "abPointStyle");
								sysObject.AddFeature(aPoint);
								sysObject.AddFeature(bPoint);

								if (set2.LeftCurves != null && set2.LeftCurves.Count > 0)
								{
									// Sub-curves are numbered by position before the empty check,
									// so an empty first left curve makes the next one 'LEFT 2'.
									int leftSetIndex = 0;
									foreach (var path in set2.LeftCurves)
									{
										leftSetIndex++;
										if (path.Count > 0)
										{
											var pPath = SharpKmlHelpers.KmlIo.CreatePolylinePlacemark(path.Select(p => p.ToPoint()).ToList(), $"{set2.Name} LEFT {leftSetIndex}", leftCurveStyle.Id);
											sysObject.AddFeature(pPath);
										}
									}
								}
								if (set2.RightCurves != null && set2.RightCurves.Count > 0)
								{
									int rightSetIndex = 0;
									foreach (var path in set2.RightCurves)
									{
										rightSetIndex++;
										if (path.Count > 0)
										{
											var pPath = SharpKmlHelpers.KmlIo.CreatePolylinePlacemark(path.Select(p => p.ToPoint()).ToList(), $"{set2.Name} RIGHT {rightSetIndex}", rightCurveStyle.Id);
											sysObject.AddFeature(pPath);
										}
									}
								}
								if (set2.CenterCurve != null)
								{
									var pPath = SharpKmlHelpers.KmlIo.CreatePolylinePlacemark(set2.CenterCurve.Select(p => p.ToPoint()).ToList(), eicObject.Name, centerCurveStyle.Id);
									sysObject.AddFeature(pPath);
								}
							}
							if (eicObject is SwmCurveSet swmSet)
							{
								sysObject.Description = new Description { Text = "SWM" };
								// Each track is cast to Track and gets its own folder with A and B
								// placemarks and, when it has points, a polyline.
								foreach (var trackBase in swmSet.Tracks)
								{
									var track = trackBase as Track;

									var trackFolder = new Folder { Name = track.Name };
									sysObject.AddFeature(trackFolder);

									var aPoint = SharpKmlHelpers.KmlIo.CreatePointPlacemark(track.APoint.ToPoint(), $"A. {track.Name}", "abPointStyle");
									var bPoint = SharpKmlHelpers.KmlIo.CreatePointPlacemark(track.BPoint.ToPoint(), $"B. {track.Name}", "abPointStyle");
									trackFolder.AddFeature(aPoint);
									trackFolder.AddFeature(bPoint);

									if (track.Path != null)
									{
										var pPath = SharpKmlHelpers.KmlIo.CreatePolylinePlacemark(track.Path.Select(p => p.ToPoint()).ToList(), track.Name, centerCurveStyle.Id);
										trackFolder.AddFeature(pPath);
									}
								}
								
							}
							// Log objects are drawn from the columns named 'Longitude' and
							// 'Latitude'; First throws if either is missing, and the point count
							// comes from the longitude column.
							if (eicObject is Log log)
							{
								int xIndex = log.Data.Item1.AvailableData.IndexOf(log.Data.Item1.AvailableData.Where(d => d.Name == "Longitude").First());
								int yIndex = log.Data.Item1.AvailableData.IndexOf(log.Data.Item1.AvailableData.Where(d => d.Name == "Latitude").First());
								int pointCount = log.Data.Item2[xIndex].Count;
								List<System.Windows.Point> logPoints = new List<System.Windows.Point>(pointCount);
								for (int i = 0; i < pointCount; i++)
								{
									logPoints.Add(new System.Windows.Point(Convert.ToDouble(log.Data.Item2[xIndex][i]), Convert.ToDouble(log.Data.Item2[yIndex][i])));
								}
								var pLinePath = SharpKmlHelpers.KmlIo.CreatePolylinePlacemark(logPoints, eicObject.Name, pathStyle.Id);
								sysObject.AddFeature(pLinePath);
							}
						}
					}
				}
			}

			Kml kml = new Kml { Feature = document };
			return KmlFile.Create(kml, false);
		}



		/// <summary>
		/// Sorts the list by the clicked column: a new header sorts ascending, and a second click
		/// on the same header flips direction. Padding headers are ignored. sender must be the
		/// ListView the handler is attached to, since sort reads its ItemsSource.
		/// </summary>
		private void gridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
		{
			ListSortDirection direction;
			var view = sender as ListView;

			if (e.OriginalSource is GridViewColumnHeader headerClicked && headerClicked.Role != GridViewColumnHeaderRole.Padding)
			{
				if (headerClicked != this._lastHeaderClicked)
				{
					direction = ListSortDirection.Ascending;
				}
				else
				{
					if (this._lastDirection == ListSortDirection.Ascending)
					{
						direction = ListSortDirection.Descending;
					}
					else
					{
						direction = ListSortDirection.Ascending;
					}
				}

				// Header text is used as the property name, except 'Type', which maps to
				// EicObjectType. A header that is not a string gives null and sort does nothing,
				// though the arrow and saved state still change.
				var header = headerClicked.Column.Header as string;
				if (header == "Type")
				{
					header = "EicObjectType";
				}

				sort(view, header, direction);

				if (direction == ListSortDirection.Ascending)
				{
					headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
				}
				else
				{
					headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
				}

				// Remove arrow from previously sorted header  
				if (this._lastHeaderClicked != null && this._lastHeaderClicked != headerClicked)
				{
					// Only one column shows an arrow at a time, matching sort, which keeps a
					// single sort description.
					this._lastHeaderClicked.Column.HeaderTemplate = null;
				}

				this._lastHeaderClicked = headerClicked;
				this._lastDirection = direction;
			}
		}

		/// <summary>
		/// The button's Tag holds the row's IEicObject, which is turned into KML, written to a temp
		/// file and opened with the program registered for .kml.
		/// </summary>
		private void buttonShowInGE_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as Button;
			var pathToImport = button.Tag as IEicObject;

			var kmlFile = generateKml(new List<IEicObject> { pathToImport });

			// GetTempFileName creates an empty .tmp file; ChangeExtension gives a sibling .kml
			// path, and CreateNew throws if that path already exists.
			var tmpFile = Path.ChangeExtension(Path.GetTempFileName(), ".kml");

			using (FileStream stream = new FileStream(tmpFile, FileMode.CreateNew, FileAccess.Write))
			{
				kmlFile.Save(stream);
			}

			System.Diagnostics.Process.Start(tmpFile);

			// Recorded so Cancel can delete it; import or the close box leave the file in place.
			this._tempFiles.Add(tmpFile);
		}

		/// <summary>
		/// Deletes every preview file, then closes with IsCancelled still true.
		/// </summary>
		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			foreach(var file in this._tempFiles)
			{
				File.Delete(file);
			}

			this.Close();
		}

		private void buttonInvertSelection_Click(object sender, RoutedEventArgs e)
		{
			// Loops over Items, not SelectedItems, so changing the selection inside the loop does
			// not alter the collection being enumerated.
			foreach (var item in this.listViewPaths.Items)
			{
				if (this.listViewPaths.SelectedItems.Contains(item))
				{
					this.listViewPaths.SelectedItems.Remove(item);
				}
				else
				{
					this.listViewPaths.SelectedItems.Add(item);
				}
			}
		}
		/// <summary>
		/// Saves the selected objects as KML to a path the user picks; an empty selection makes
		/// generateKml return null and shows a message. FileMode.Create overwrites an existing
		/// file, and write errors are shown rather than thrown.
		/// </summary>
		private void buttonSaveSelection_Click(object sender, RoutedEventArgs e)
		{
			var printableImage = this.createKmlFileFromSelectedItems();
			if (printableImage == null)
			{
				MessageBox.Show("KML file is null!");
				return;
			}
			string filePath = FileIoHelpers.GetFilenameToSaveTo(string.Empty, ".kml", "KML files (*.kml)|*.kml", string.Empty);
			if (!string.IsNullOrEmpty(filePath))
			{
				try
				{
					using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
					{
						printableImage.Save(stream);
					}
					if (MessageBox.Show($"Navigate to file?", "File saved", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					{
						// explorer.exe with /select opens the containing folder with the saved
						// file highlighted.
						Process.Start("explorer.exe", $"/select,{filePath}");
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show("Problem saving kml file" + Environment.NewLine + Environment.NewLine + ex.Message, "Nope...");
				}
			}
		}
		/// <summary>
		/// Collects the list view's selection in selection order and passes it to generateKml.
		/// </summary>
		private KmlFile createKmlFileFromSelectedItems()
		{
			var paths = new List<IEicObject>(this.listViewPaths.SelectedItems.Count);
			foreach (var item in this.listViewPaths.SelectedItems)
			{
				paths.Add(item as IEicObject);
			}
			
			return generateKml(paths);
		
		}

		/// <summary>
		/// Needs at least one selected row. The selection's KML goes to a new temp file named in
		/// TempImportKmlFile, then IsCancelled is cleared and the window closes, leaving both
		/// values on the closed window.
		/// </summary>
		private void buttonImportSelection_Click(object sender, RoutedEventArgs e)
		{
			if (this.listViewPaths.SelectedItems.Count < 1)
			{
				MessageBox.Show("You have not selected any curves to import", "Wait...", MessageBoxButton.OK);
				return;
			}

			var kmlFile = this.createKmlFileFromSelectedItems();

			if (kmlFile == null)
			{
				MessageBox.Show("KML file is null!");
			}
			else
			{
				this.TempImportKmlFile = Path.ChangeExtension(Path.GetTempFileName(), ".kml");

				using (FileStream stream = new FileStream(this.TempImportKmlFile, FileMode.CreateNew, FileAccess.Write))
				{
					kmlFile.Save(stream);
				}
			}
			this._isCancelled = false;
			this.Close();
		}

		/// <summary>
		/// Rereads the same folder and replaces the list.
		/// </summary>
		private void buttonRefresh_Click(object sender, RoutedEventArgs e)
		{
			this.loadRcd(this.RcdPath);
		}

		/// <summary>
		/// Sort state kept between header clicks: the header that currently shows the arrow and its
		/// last direction.
		/// </summary>
		private GridViewColumnHeader _lastHeaderClicked;
		private ListSortDirection _lastDirection = ListSortDirection.Ascending;

		/// <summary>
		/// Clears any earlier sort so only the clicked column orders the default view of the
		/// ItemsSource, then refreshes that view.
		/// </summary>
		private void sort(ListView lv, string sortBy, ListSortDirection direction)
		{
			if (!string.IsNullOrEmpty(sortBy))
			{
				var dataView = CollectionViewSource.GetDefaultView(lv.ItemsSource);
				dataView.SortDescriptions.Clear();
				SortDescription sd = new SortDescription(sortBy, direction);
				dataView.SortDescriptions.Add(sd);
				dataView.Refresh();
			}
		}
	}
}
