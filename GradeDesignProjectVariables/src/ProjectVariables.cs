/*
 * Holds a project's UTM zone and four layer collections, and writes them to and reads them from
 * disk. Save produces XML with XmlSerializer into a temporary file, optionally zipped and framed
 * by a header and trailing hash, then moves it into place; Load detects the headered, zipped or
 * plain-XML layout, deserializes it and normalises the layers. Collection changes and collection
 * assignments run checkUtmZoneInfo, which adopts a zone from the layers and rejects layers from
 * another zone or hemisphere. Setting AutoSavePeriod drives a timer whose callback,
 * doBackgroundSave, writes timestamped backups, and a mutex shared between that callback and the
 * setter keeps a running save and the timer's teardown apart. Global DataChanged messages mark the
 * project modified, and Dispose detaches every subscription and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using CommonLib.Models;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using Ionic.Zip;
using MapLib;
using static MapLib.SerializableGridLayer;
using Messaging;
using ScriptableActions;
using VectorStructures;
using static CommonLib.HelperCode.StringExtensions;
using static MapLib.RasterMorphs;

namespace GradeDesignProjectVariables {
	/// <summary>
	/// XmlSerializer is what Save and Load use; members marked [XmlIgnore] (file names, flags, the
	/// autosave period) are runtime state that never reaches the file.
	/// </summary>
	[Serializable]
	[DataContract]
	public class ProjectVariables : NotifyPropertyChanged, IStateMonitor, IDisposable, IEquatable<ProjectVariables>
	{
		// This version is increased when making semantically breaking changes to this
		// class. When you add or modify variables, you should increment it by one.
		// When you do so, longer versions of the application will not be able to
		// load older versions of the project files, even if the Major and Minor version
		// have been increased accordingly.
		public const int VERSION = 100;

		/// <summary>
		/// Used both to name autosave files and, in DetermineBackupFileName, to recognise a name
		/// that is already a backup so its old stamp can be cut off.
		/// </summary>
		internal const string BACKUP_FILE_EXTENSION = "backup";

		/// <summary>
		/// Within this class it only caps the read buffer in Deserialize; the on-disk header size
		/// that Load slices by is ProjectFileHeader.HEADER_LENGTH.
		/// </summary>
		public const int HEADER_LENGTH = 4096;

		/// <summary>
		/// Seconds between autosaves, kept at 0 or within 5–3600 by the setter; volatile because
		/// the timer's thread-pool callback reads it.
		/// </summary>
		private volatile int _autoSavePeriod;
		/// <summary>
		/// Created on the first non-zero AutoSavePeriod and disposed when the period returns to
		/// zero or on Dispose.
		/// </summary>
		[NonSerialized] private Timer _backgroundSaver;

		/// <summary>
		/// Held by doBackgroundSave for the whole save and taken by the AutoSavePeriod setter
		/// before disposing the timer, so turning autosave off waits for a save in progress.
		/// </summary>
		[NonSerialized] private readonly Mutex _backgroundSaverMutex = new Mutex();

		/// <summary>
		/// Saves the project file if enough time has passed since the last modification
		/// of the project file when autosave is enabled.
		/// </summary>
		public void doBackgroundSave()
		{
			// These exits run before the mutex is taken, so a tick with nothing to do costs no
			// locking; the period is checked again once the mutex is held.
			if (GlobalProperties.DisallowSave) 
				return;

			if (this.AutoSavePeriod <= 0) 
				return;

			// Set by SetModifiedFlag and cleared after each autosave, separately from IsModified,
			// so an autosave does not make the project look saved.
			if (!_isModifiedForAutosave) 
				return;

			bool mutexHeld = false;
			try
			{
				_backgroundSaverMutex.WaitOne();
				mutexHeld = true;
				// Autosave may have been turned off, and its timer disposed, while this waited.
				if (AutoSavePeriod <= 0)
					return;
				// An infinite due time suspends further ticks while this save runs, so a slow save
				// cannot be re-entered by the next tick; the finally block re-arms the timer.
				_backgroundSaver.Change(-1, AutoSavePeriod * 1000);
				Notifier.Info("Auto-saving project...");

				if (!Directory.Exists(BackupFolder))
					Directory.CreateDirectory(BackupFolder);

				// The name embeds the current date and minute, so autosaves in later minutes get
				// new names and Save then deletes the previous backup file.
				var filename = _backupFilename;

				try {
					// An empty project is not backed up. Save is told onlyIfModified, so it writes
					// only while IsModified is still set; after a manual save has cleared
					// IsModified this tick writes nothing, and the autosave flag is cleared either
					// way.
					if (AllLayers.Any()) {
						Save(filename, true, true);
						Notifier.Info("Project backup file saved.");
						_isModifiedForAutosave = false;
						Thread.Sleep(1000);
					}
				}
				catch (Exception ex)
				{
					// A grid serialization failure carries its grid layer, which is matched back
					// to its elevation layer so the message can name the layer.
					GridSerializerException gex = ex as GridSerializerException;
					if (gex != null) {
						var fixup = ElevationLayers.OfType<ElevationLayerVariables>().FirstOrDefault(e => e.GridLayer == gex.SerializableGridLayer);
						Notifier.Error($"One of the layers ({fixup?.DisplayName}", ex);
					}
					else
						Notifier.Error("Project autosave failed.", ex);
				}
			}
			finally
			{
				// Released on every path, so a failed save cannot leave the setter waiting.
				if (mutexHeld)
					_backgroundSaverMutex.ReleaseMutex();

				// Re-arms with due time and period both equal to the period, e.g. 60 gives the
				// next save a full minute from now; skipped when autosave was switched off or the
				// object was disposed while saving.
				if (_backgroundSaver != null && AutoSavePeriod != 0 && !Disposed)
				{
					try
					{
						// The setter or Dispose can dispose the timer between the checks above and
						// this call; that case is only logged.
						_backgroundSaver.Change(TimeSpan.FromSeconds(AutoSavePeriod), TimeSpan.FromSeconds(AutoSavePeriod));
					}
					catch (ObjectDisposedException ex)
					{
						Telemetry.TrackException(ex);
					}
				}
			}

		}

		/// <summary>
		/// Starts at -1 and is set directly or adopted from a layer by checkUtmZoneInfo.
		/// </summary>
		private int _utmZone = -1;

		[DataMember(Order = 1)]
		public int UtmZone
		{
			get => _utmZone;
			// setValue also raises a change for IsUtmZoneDefined, which is derived from this
			// field.
			set => setValue(ref _utmZone, value, nameof(UtmZone), new[] {nameof(this.IsUtmZoneDefined)});
		}

		private string _utmNs = string.Empty;
		[DataMember(Order = 2)]
		public string UtmNs
		{
			get => _utmNs;
			set => setValue(ref _utmNs, value);
		}

		[XmlIgnore]
		public bool IsUtmZoneDefined => CoordsConvert.IsUtmZone(_utmZone);

		private LayerVariablesCollection _boundaryLayers = new LayerVariablesCollection();
		[DataMember(Order = 3)]
		public LayerVariablesCollection BoundaryLayers
		{
			get => _boundaryLayers;
			set {
				// Each collection setter moves its handler from the old collection to the new one,
				// so only the current collection notifies this object, and it revalidates zones
				// only when setValue reports that the value changed.
				BoundaryLayers.CollectionChanged -= boundaryLayers_CollectionChanged;

				var changed = setValue(ref _boundaryLayers, value);

				BoundaryLayers.CollectionChanged += boundaryLayers_CollectionChanged;

				if (changed) {
					checkUtmZoneInfo();
				}
			}
		}

		private LayerVariablesCollection _elevationLayers = new LayerVariablesCollection();
		[DataMember(Order = 4)]
		public LayerVariablesCollection ElevationLayers
		{
			get => _elevationLayers;
			set {
				ElevationLayers.CollectionChanged -= elevationLayers_CollectionChanged;

				var changed = setValue(ref _elevationLayers, value);

				ElevationLayers.CollectionChanged += elevationLayers_CollectionChanged;

				if (changed) {
					checkUtmZoneInfo();
				}
			}
		}

		private LayerVariablesCollection _regionLayers = new LayerVariablesCollection();
		[DataMember(Order = 5)]
		public LayerVariablesCollection RegionLayers
		{
			get => _regionLayers;
			set {
				RegionLayers.CollectionChanged -= regionLayers_CollectionChanged;

				var changed = setValue(ref _regionLayers, value);

				RegionLayers.CollectionChanged += regionLayers_CollectionChanged;

				if (changed) {
					checkUtmZoneInfo();
				}
			}
		}

		private LayerVariablesCollection _overlayLayers = new LayerVariablesCollection();
		[DataMember(Order = 6)]
		public LayerVariablesCollection OverlayLayers
		{
			get => _overlayLayers;
			set {
				OverlayLayers.CollectionChanged -= overlayLayers_CollectionChanged;

				var changed = setValue(ref _overlayLayers, value);

				OverlayLayers.CollectionChanged += overlayLayers_CollectionChanged;

				if (changed) {
					checkUtmZoneInfo();
				}
			}
		}

		/// <summary>Fired when new layers are added to or removed from the project.
		/// This event will not fire when a layer is changed.</summary>
		public event NotifyCollectionChangedEventHandler CollectionChangedEvent;

		/// <summary>
		/// Forwards the raw change first, then raises ElevationLayers as changed when the change is
		/// a removal or the layers pass the zone check; for a removal the || short-circuits, so no
		/// zone check runs.
		/// </summary>
		private void elevationLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			CollectionChangedEvent?.Invoke(sender, e);

			if (e.Action == NotifyCollectionChangedAction.Remove || checkUtmZoneInfo())
				onPropertyChanged(nameof(ElevationLayers));
		}

		/// <summary>
		/// Unlike the elevation handler, a removal here still runs the zone check, and the property
		/// change is raised only when every layer agrees on the zone.
		/// </summary>
		private void boundaryLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			CollectionChangedEvent?.Invoke(sender, e);

			if (checkUtmZoneInfo())
				onPropertyChanged(nameof(BoundaryLayers));
		}

		private void regionLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			CollectionChangedEvent?.Invoke(sender, e);

			if (checkUtmZoneInfo())
				onPropertyChanged(nameof(RegionLayers));
		}

		private void overlayLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			CollectionChangedEvent?.Invoke(sender, e);

			if (checkUtmZoneInfo())
				onPropertyChanged(nameof(OverlayLayers));
		}

		private PrintVariables _printVariables;
		public PrintVariables PrintVariables
		{
			// The getter never returns null: a null field, including one set to null, is replaced
			// with a new instance on the next read.
			get => _printVariables ?? (_printVariables = new PrintVariables());
			set => setValue(ref _printVariables, value);
		}

		[XmlIgnore] public bool CanDesignSurface => true;

		[XmlIgnore] public bool CanDesignDrainage => true;

		[XmlIgnore] public bool CanExportGuidanceLines => true;

		[XmlIgnore]
		public int AutoSavePeriod
		{
			get => _autoSavePeriod;
			set {
				// Clamps the value: zero or negative turns autosave off, 1 to 5 becomes 5, above
				// 3600 becomes 3600; e.g. 3 gives 5, 4000 gives 3600, 60 stays 60.
				if (value <= 0) {
					value = 0;
				} else if (value <= 5) {
					value = 5;
				} else if (value > 3600) {
					value = 3600;
				}

				if (_autoSavePeriod != value) {
					_autoSavePeriod = value;
					onPropertyChanged(nameof(AutoSavePeriod));
				}

				// After disposal the value is still stored and notified, but no timer is created
				// or changed.
				if(Disposed)
					return;

				// The first non-zero period creates the timer with the period as both due time and
				// interval; a zero period with no timer has nothing to stop.
				if (_backgroundSaver == null) {
					if (_autoSavePeriod != 0) {
						_backgroundSaver = new Timer(o => { doBackgroundSave(); }, null, TimeSpan.FromSeconds(_autoSavePeriod), TimeSpan.FromSeconds(_autoSavePeriod));
					}

					return;
				}

				if (_autoSavePeriod != 0) {
					_backgroundSaver.Change(TimeSpan.FromSeconds(_autoSavePeriod), TimeSpan.FromSeconds(_autoSavePeriod));
				} else {
					// Turning autosave off stops the timer and then waits for any in-flight save
					// to finish before disposing the timer, then releases the mutex for later saves.
					_backgroundSaver.Change(-1, -1);
					try {
						// Blocks until doBackgroundSave releases the mutex; any exception from the
						// wait is swallowed and teardown goes ahead.
						_backgroundSaverMutex.WaitOne();
					}
					catch {
					}

                    _backgroundSaver?.Dispose();
					_backgroundSaver = null;
					_backgroundSaverMutex.ReleaseMutex();
				}
			}
		}

		//Add in assemblies that have ProjectVariable-derived classes that are
		//serialized by overlays
		//For now there is only PointOverlay which has LayerVariableCollection 
		[XmlIgnore]
		public static Type[] ExtraTypes { get; set; }

		//If true, compress the file into a zip archive
		[XmlIgnore]
		public bool Compressed { get; set; } = true;

		//If true, a signature and header will be written to the beginning of the file.
		//We may want to write the file without a header if we are creating a NEW file,
		//instead of simply saving it. We need to be able to write the file without a
		//header so we can generate the header.
		[XmlIgnore]
		public bool WriteHeader { get; set; } = true;

		/// <summary>
		/// Created on first access; Save writes it ahead of the zipped XML when WriteHeader is set.
		/// </summary>
		[XmlIgnore]
		public ProjectFileHeader Header => _header ?? (_header = new ProjectFileHeader(this));//Lazy initialization
		private ProjectFileHeader _header;


		/// if this is true, do not change isModified after setting it to true the first time
		/// (uses the flag to allow us to exit program if the user hasn't seen the dialog
		/// notifying that the project has changes.)
		[XmlIgnore]
		public bool IgnoreIsModifiedChanges { get; set; }

		/// <summary>
		/// The setter is private, so only Save and the two flag methods change it; setValue raises
		/// the change notification.
		/// </summary>
		[XmlIgnore]
		public bool IsModified { get => _isModified; private set => setValue(ref _isModified, value); }

		private volatile bool _isModified;
		private volatile bool _isModifiedForAutosave;

		[XmlIgnore]
		public bool IsSaving { get; set; }

		/// <summary>
		/// Clears both flags; Load calls it last so that the layer fix-ups made while loading do
		/// not count as edits.
		/// </summary>
		public void ResetModifiedFlag() {
			IsModified = false;
			_isModifiedForAutosave = false;
		}

		/// <summary>
		/// Only this method honours IgnoreIsModifiedChanges; ResetModifiedFlag and Save still clear
		/// the flags.
		/// </summary>
		public void SetModifiedFlag() {
			if (IgnoreIsModifiedChanges) return;
			IsModified = true;
			_isModifiedForAutosave = true;
		}

		/// <summary>Filename of file that was loaded or was last saved.</summary>
		[XmlIgnore]
		public string Filename { get => _filename;
			// Also raises a change for IsModified alongside Filename.
			set => setValue(ref _filename, value, nameof(Filename), new[] {nameof(this.IsModified)});
		}

		/// <summary>Filename of file the project was loaded from.</summary>
		[XmlIgnore]
		public string SourceFilename
		{
			get => _sourceFilename;
			// Set by Load; the backup name prefers it over Filename, so backups keep the loaded
			// file's name after saving under a new path.
			set => setValue(ref _sourceFilename, value, nameof(SourceFilename), new[] { nameof(this.IsModified) });
		}

		private string _filename;
		private string _sourceFilename;

		[XmlIgnore]
		public string AutosaveFilename => _autosaveFilename;
		/// <summary>
		/// Path of the last autosave written; Save deletes the previous one when the name changes,
		/// and DeleteBackupFile removes it.
		/// </summary>
		private string _autosaveFilename;


		/// <summary>
		/// Reads and writes the read-only attribute of the file itself, so the value follows the
		/// file system rather than stored state; with no file on disk it reads false, and setting
		/// it only raises a change for Filename.
		/// </summary>
		public bool IsReadOnly {
			get {
				if (!string.IsNullOrEmpty(Filename) && File.Exists(Filename)) {
					var fileInfo = new FileInfo(Filename);
					return fileInfo.IsReadOnly;
				}
				return false;
			}
			set {
				if (!string.IsNullOrEmpty(Filename) && File.Exists(Filename)) {
					var fileInfo = new FileInfo(Filename);
					fileInfo.IsReadOnly = value;
				}
				onPropertyChanged(nameof(Filename));
			}
		}

		[XmlIgnore]
		public static string BackupFolder => Path.Combine(System.IO.Path.GetTempPath(), "MIROLIX Backups\\SOLRORA Design\\");

		/// <summary>Name for the next autosaved file.</summary>
		[XmlIgnore]
		internal string _backupFilename {
			// Prefers SourceFilename, then Filename, and falls back to an autosave_ name when
			// neither is set or path handling throws (the exception is logged). The stamp has
			// minute resolution, so two calls in the same minute give the same name.
			get {
				string backupFilename = null;
				string dateTime = DateTime.Now.ToString("yyyy-MM-dd HH-mmtt");

				try {
					if (!string.IsNullOrEmpty(SourceFilename)) {
						backupFilename = DetermineBackupFileName(SourceFilename, dateTime);
					}
					else if (!string.IsNullOrEmpty(Filename)) {
						backupFilename = DetermineBackupFileName(Filename, dateTime);
					}
				} catch (Exception ex) {
					Telemetry.TrackException(ex);
				}

				if (string.IsNullOrEmpty(backupFilename))
					backupFilename = $"autosave_{dateTime}.backup";

				return $"{BackupFolder}{backupFilename}";
			}
		}

		/// <summary>
		/// For a project at C:\jobs\field.prj the result is field.prj, '_', dateTime, '.backup'.
		/// Loading that backup gives a name that contains '_' and ends in 'backup', so everything
		/// from the last '_' is cut first and only the new stamp remains, rather than stamps piling
		/// up.
		/// </summary>
		public static string DetermineBackupFileName(string startingPath, string dateTime) {
			string backupFilename = Path.GetFileName(Path.GetFullPath(startingPath));

			if (backupFilename.Contains('_') && backupFilename.EndsWith(BACKUP_FILE_EXTENSION))
				backupFilename = backupFilename.Substring(0,backupFilename.LastIndexOf('_'));

			return $"{backupFilename}_{dateTime}.{BACKUP_FILE_EXTENSION}";
		}

		[XmlIgnore]
		public List<LayerVariables> AllLayers {
			get {
				var holder = new List<LayerVariables>();
				holder.AddRange(ElevationLayers);
				holder.AddRange(BoundaryLayers);
				holder.AddRange(RegionLayers);
				holder.AddRange(OverlayLayers);
				return holder;
			}
		}

		/// <summary>
		/// Attaches the handlers to the initial collections and to the global notifier; Dispose
		/// detaches them.
		/// </summary>
		public ProjectVariables() {
			BoundaryLayers.CollectionChanged +=boundaryLayers_CollectionChanged;
			ElevationLayers.CollectionChanged +=elevationLayers_CollectionChanged;
			RegionLayers.CollectionChanged +=regionLayers_CollectionChanged;
			OverlayLayers.CollectionChanged +=overlayLayers_CollectionChanged;
			Notifier.SystemNotification += onSystemNotification;
		}

		/// <summary>
		/// Writes to filename plus '.tmp' first and replaces the target only after the whole file
		/// is written, so a failing serialization leaves the existing file as it was.
		/// </summary>
		public void Save(string filename, bool onlyIfModified = false, bool autoSave = false) {
			if (GlobalProperties.DisallowSave)
				return;

			if (onlyIfModified && !IsModified) return;
			try {
				IsSaving = true;
				// ExtraTypes must list any derived layer types held in the collections, or
				// XmlSerializer rejects them when it meets them.
				XmlSerializer serializer = new XmlSerializer(typeof(ProjectVariables), ExtraTypes);

				//Write it compressed if that is what we are planning OR if
				//it is autoSave. That way we can include it as part of our
				//backup file if we delete the original.
				bool writeCompressed = Compressed || autoSave;

				string tmpFilename = filename + ".tmp";
				// Headered layout: header, then a zip holding the XML as one entry, then a hash of
				// everything before it. Compressed is not consulted, so this branch always zips;
				// the XML and the zip pass through two temp files before being appended.
				if (WriteHeader) {
					var uncompressFile = Path.GetTempFileName();
					var compressedFile = Path.GetTempFileName();
					
					using (FileStream toFileStream = File.Create(tmpFilename)) {
						Header.WriteTo(toFileStream);

						long positionAfterHeader;

						using (FileStream uncompressedStream = File.Create(uncompressFile)) {
							serializer.Serialize(uncompressedStream, this);
							uncompressedStream.Position = 0;

							using (FileStream compressedStream = File.Create(compressedFile)) {
								using (ZipFile zip = new ZipFile()) {
									zip.AddEntry(Path.GetFileName(tmpFilename), uncompressedStream);
									zip.Save(compressedStream);
									compressedStream.Position = 0;
									compressedStream.CopyTo(toFileStream);
								}
							}

							// The stream is rewound to 0 and hashed over header plus zip, then the
							// hash is appended at the end, which is where Load's CheckHash and its
							// length arithmetic expect it.
							positionAfterHeader = toFileStream.Position;

							toFileStream.Position = 0;

							var hash = ProjectFileHeader.CalculateHash(toFileStream);

							toFileStream.Position = positionAfterHeader;

							toFileStream.Write(hash, 0, hash.Length);
						}

						File.Delete(uncompressFile);
						File.Delete(compressedFile);
					}
				}
				else if (writeCompressed) {
					string tempPathname = System.IO.Path.GetTempFileName();
					using (FileStream fs = File.Create(tempPathname)) {
						serializer.Serialize(fs, this);
						fs.Position = 0;

						using (ZipFile zip = new ZipFile(tmpFilename)) {
							zip.AddEntry(Path.GetFileName(filename), fs);
							zip.Save();
						}
					}
					File.Delete(tempPathname);
				} else {
					// Plain XML is written only when WriteHeader and Compressed are both off and
					// this is not an autosave.
					using (TextWriter tw = new StreamWriter(tmpFilename, false)) {
						serializer.Serialize(tw, this);
					}
				}

				// Deleting first lets Move succeed when the target exists; File.Delete does not
				// throw for a missing file.
				File.Delete(filename);
				File.Move(tmpFilename, filename);

				// A manual save adopts the new path and clears IsModified but leaves the autosave
				// flag; an autosave clears only its own flag and replaces the previous backup
				// file, ignoring any failure to delete it.
				if (!autoSave) {
					Filename = filename;
					IsModified = false;
				} else {
					_isModifiedForAutosave = false;
					if (!string.IsNullOrEmpty(_autosaveFilename) && _autosaveFilename != filename) {
						try
						{
							File.Delete(_autosaveFilename);
						}
						catch
						{
						}
					}
					_autosaveFilename = filename;
				}
			} catch {
				throw;
			}
			finally {
				IsSaving = false;
			}

		}

		/// <summary>
		/// Recognises three layouts in turn: a valid header (hash checked, payload unzipped), a
		/// bare zip, and plain XML. It then fixes up the loaded layers and clears the modified
		/// flags.
		/// </summary>
		public static ProjectVariables Load(string filename, ProgressChangedEventHandler progressChanged = null)
		{
			// Zero-length files are reported as not found.
			if (!File.Exists(filename) || new FileInfo(filename).Length == 0)
				throw new FileNotFoundException($"File '{filename}' cannot be found.");

			ProjectVariables holder = null;
			// DataChanged messages are suppressed while the file is read and the layers are
			// rebuilt, so onSystemNotification marks nothing modified; the finally block turns
			// them back on whatever happens.
			Notifier.EnableSystemNotifications(MessageSubtype.DataChanged, false);

			//We want to reset the unique ID whenever we load so we start back at the beginning.
			IdHandler.Reset();

		    try
		    {
		        var pvBytes = File.ReadAllBytes(filename);

		        LayerVariablesCollection elevationLayers;
		        using (var ms = new MemoryStream(pvBytes))
		        {
		            var header = ProjectFileHeader.ReadHeader(ms);
		            if (header != null)
		            {
		                // With a header present, the hash over the whole file must match before
		                // the payload is used; a mismatch aborts the load.
		                if (ProjectFileHeader.CheckHash(pvBytes))
		                {
		                    // The payload is the bytes between the fixed-length header and the
		                    // trailing hash, matching the order Save writes them in.
		                    var projectVariablesLength = pvBytes.Length - ProjectFileHeader.HEADER_LENGTH - ProjectFileHeader.HASH_LENGTH;//version portion(s) 32768 bytes, signature 32 bytes
		                    using (var decompressedMs = new MemoryStream(pvBytes, ProjectFileHeader.HEADER_LENGTH, projectVariablesLength))
		                    {
		                        holder = decompressDeserialize(decompressedMs, progressChanged);
		                    }
		                }
		                else
		                {
		                    throw new Exception("Invalid project file (incorrect checksum).");
		                }
		            }
		            else if (ZipFile.IsZipFile(filename))
		            {
		                // ReadHeader may have moved the stream, so each fallback rewinds before
		                // reading.
		                ms.Position = 0;
		                holder = decompressDeserialize(ms, progressChanged);
		            }
		            else
		            {
		                ms.Position = 0;
		                holder = Deserialize<ProjectVariables>(ms, progressChanged);
		                if (holder != null)
		                    holder.Compressed = false;
		            }
		        }
		        
		        holder.Filename = filename;
		        holder.SourceFilename = filename;
		        elevationLayers = holder.ElevationLayers;

		        foreach (var layer in holder.OverlayLayers)
		        {
		            if (layer is PointOverlay)
		                (layer as PointOverlay).ElevationLayers = elevationLayers;
		        }

		        // Grids are brought to a common cell size before trimming, so trimmed grids keep
		        // that size.
		        ensureGridSizeIsSame(holder.ElevationLayers);

		        // Grids with empty margins are cut down, replacing both the grid array and its
		        // origin.
		        foreach (var layer in holder.ElevationLayers.OfType<ElevationLayerVariables>()) {
		            if (GridHelpers.IsEmptySpaceInGridLayer(layer.GridLayer)) {
		                double[,] newGrid;
		                System.Windows.Point newOrigin;
		                GridHelpers.TrimEmptySpaceInGridLayer(layer.GridLayer, out newGrid, out newOrigin);
		                layer.GridLayer.Grid = newGrid;
		                layer.GridLayer.Origin = newOrigin;
		            }
		        }

		        // ToList takes a snapshot so that removing geometry layers with no vertices does
		        // not alter the collection being enumerated.
		        foreach (var layer in holder.OverlayLayers.OfType<IGeometryLayer>().ToList()) {
		            if (layer.VertexCount == 0)
		                holder.OverlayLayers.Remove(layer as LayerVariables);
		        }

		        holder.ResetModifiedFlag();

		        return holder;
		    } catch (FileNotFoundException fne) {
		        throw new ExceptionTelemetryIgnored("File not found", fne);
		    } catch (IOException ioe) {
		        throw new ExceptionTelemetryIgnored("The file may be open in another program or the folder may no longer exist." + Environment.NewLine + "Error detail : " + ioe.Message, ioe);
		    } catch (Exception xse) when (xse is InvalidOperationException || xse is XmlException) {
		        Telemetry.TrackException(xse, true);
		        throw new ExceptionTelemetryIgnored("It appears the file isn't in the right format. Check you selected the right file and try again. It also can be that a dodgy USB can mess up the file." + Environment.NewLine + Environment.NewLine + "Error detail : " + xse.Message, xse);
            } catch (Exception ex) {
                Telemetry.TrackTrace("Failed to load project. File name: " + filename);
                Telemetry.TrackException(ex);
                throw;
		    } finally {

		        Notifier.EnableSystemNotifications(MessageSubtype.DataChanged, true);
		    }
		}
		/// <summary>
		/// Brings elevation grids to a common cell size, leaving out layers whose source is
		/// ARGB-byte colour. The size is a running mean: cells of 1.0, 2.0 and 3.0 give 1.0, then
		/// (1.0·1+2.0)/2 = 1.5, then (1.5·2+3.0)/3 = 2.0, and areAllSame becomes false.
		/// </summary>
		static void ensureGridSizeIsSame(IEnumerable<LayerVariables> elevationLayers)
		{
            // Where is lazy, so each loop below evaluates the filter again.
            elevationLayers = elevationLayers.Where(layer =>
            {
                var elevationLayer = layer as ElevationLayerVariables;
                return (elevationLayer == null || !elevationLayer.SourceColorIsARGBByte);
            });

			double lastPixelSize = -1;
			int count = 0;
			bool areAllSame = true;

			foreach (ElevationLayerVariables elevationLayer in elevationLayers) {
				if (lastPixelSize == -1) 
					lastPixelSize = elevationLayer.GridLayer.PixelSize;
				else {
					if (lastPixelSize != elevationLayer.GridLayer.PixelSize)
						areAllSame = false;
					lastPixelSize = (lastPixelSize * count + elevationLayer.GridLayer.PixelSize) / (count+1);
				}
				count++;
			}

			// When sizes differ, the mean is snapped to an acceptable cell size and every layer
			// whose size or envelope does not already fit it is rebuilt by NormalizeFootprint.
			if (!areAllSame) {
				lastPixelSize = GridHelpers.GetNearestAcceptableGridCellSize(lastPixelSize, true);

				foreach (ElevationLayerVariables elevationLayer in elevationLayers) {
                    if (elevationLayer.GridLayer.PixelSize != lastPixelSize || elevationLayer.GridLayer.Envelope != elevationLayer.GridLayer.Envelope.GetAcceptableEnvelopeBasedonEnvelope(lastPixelSize)) {
                        elevationLayer.GridLayer = elevationLayer.GridLayer.NormalizeFootprint(lastPixelSize);
                    }
                }
			} else {
				// When sizes already agree, only layers whose envelope is not acceptable for their
				// own cell size are normalised.
				foreach (ElevationLayerVariables elevationLayer in elevationLayers) {
				    if (!EnvelopeIsAcceptable(elevationLayer.GridLayer.Envelope, elevationLayer.GridLayer.PixelSize)) {
				        lastPixelSize = GridHelpers.GetNearestAcceptableGridCellSize(lastPixelSize, false);
				        elevationLayer.GridLayer = elevationLayer.GridLayer.NormalizeFootprint(lastPixelSize);
				    }
                }
			}
		}

		/// <summary>
		/// Decompress project file so that it is uncompressed. Writes uncompressed project file
		/// to memory stream.
		/// </summary>
		/// <param name="stream">InputStream</param>
		/// <param name="progressChanged"></param>
		/// <returns>The deserialized project.</returns>

		static ProjectVariables decompressDeserialize(Stream stream, ProgressChangedEventHandler progressChanged = null)
		{
			// Only the first zip entry is read. Extraction goes to memory first; an IOException
			// there switches to extracting through a temp file, and any other exception
			// propagates.
			ProjectVariables holder = null;
			bool tryTempFileMethod = false;

			
			try {
				using (var decompressedStream = new MemoryStream()) {
					using (ZipFile zip = ZipFile.Read(stream)) {
						// Percent is bytes done over total, e.g. 512 of 2048 gives 25; a zero
						// total reports nothing, so there is no division by zero.
						zip.ExtractProgress += (sender, e) => {
							if (e.TotalBytesToTransfer > 0 && progressChanged != null)
								progressChanged(sender, new ProgressChangedEventArgs((int)(100 * e.BytesTransferred / e.TotalBytesToTransfer), "Thinking"));
						};
						if (zip.Entries.Count > 0) {
							zip[0].Extract(decompressedStream);
						}
					}
					decompressedStream.Position = 0;
					// If the XML is rejected as malformed, the same bytes are decoded as UTF-8,
					// stripped of non-printable characters and deserialized again; a second
					// failure propagates.
					try {
						holder = Deserialize<ProjectVariables>(decompressedStream, progressChanged);
					}
					catch (InvalidOperationException ioe) when (ioe.Message.Contains("There is an error in XML document")) {
						Telemetry.TrackException(ioe);
						decompressedStream.Position = 0;
						using (var sr = new StreamReader(decompressedStream, Encoding.UTF8))
						{
							holder = DeserializeFromString<ProjectVariables>(sr.ReadToEnd(), progressChanged);
						}
						
						Telemetry.TrackTrace("Project is succesfully autofixed.");
					}

				}
			}
			catch (IOException) {
				tryTempFileMethod = true;
			}
			catch (Exception) {
				throw;
			}

			if (tryTempFileMethod) {

				progressChanged?.Invoke(null, new ProgressChangedEventArgs(0, "Back to square one."));

				// This method can have problems when the temp folder is used on a windows 8 machine.
				// The solution is to extract to a temp file in a different location and use that instead.


				var tempFile = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());

				try {

					// The input stream must be seekable, because it is rewound for this second
					// read.
					stream.Position = 0;
					using (FileStream fs = new FileStream(tempFile, FileMode.Open, FileAccess.Write)) {
						using (ZipFile zip = ZipFile.Read(stream)) {
							zip.ExtractProgress += (sender, e) => {
								if (e.TotalBytesToTransfer > 0 && progressChanged != null)
									progressChanged(sender, new ProgressChangedEventArgs((int)(100 * e.BytesTransferred / e.TotalBytesToTransfer), "Thinking"));
							};
							if (zip.Entries.Count > 0) {
								zip[0].Extract(fs);
							}
						}
					}

					using (FileStream fs = new FileStream(tempFile, FileMode.Open, FileAccess.Read)) {
						holder = Deserialize<ProjectVariables>(fs, progressChanged);
					}
				} catch (Exception) {
					throw;
				}
				finally {
					File.Delete(tempFile);
				}
			}
			// Every zipped project comes back with Compressed set, so a later Save zips it again.
			if(holder!=null)
				holder.Compressed = true;
			return holder;
		}

		/// <summary>
		/// Used as the retry path for malformed XML: non-printable characters are removed and the
		/// text is re-encoded as UTF-8 before the normal Deserialize.
		/// </summary>
		public static T DeserializeFromString<T>(string str, ProgressChangedEventHandler progressChanged)
		{
			var fixedXml = str.RemoveNonPrintableCharacters();
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(fixedXml)))
			{
				return Deserialize<T>(stream, progressChanged);
			}
		}



		/// <summary>
		/// Whatever T is, the serializer is built for ProjectVariables with ExtraTypes and its
		/// result is cast to T.
		/// </summary>
		public static T Deserialize<T>(System.IO.Stream stream, ProgressChangedEventHandler callback)
		{
			if (stream == null)
				throw new System.ArgumentNullException("stream");

		    try {
		        using (var pStream = new ReadProgressStream(stream)) {

		            //allow us to report progress back as we read the stream.
		            pStream.ProgressChanged += callback;
		            // The buffer is one percent of the stream, capped at HEADER_LENGTH: 200,000
		            // bytes gives 2,000, while 1,000,000 bytes is capped at 4,096.
		            int bufferSize = (int) Math.Ceiling(stream.Length / 100.0);

		            using (var bs = new BufferedStream(pStream, bufferSize > HEADER_LENGTH ? HEADER_LENGTH : bufferSize)) {

		                XmlSerializer serializer = new XmlSerializer(typeof(ProjectVariables), ProjectVariables.ExtraTypes);
		                return (T) serializer.Deserialize(bs);
		            }
                }
            } catch (Exception rex) {
                // An access-denied inner exception whose message mentions a .json file is rethrown
                // on its own; every other failure rethrows the original exception.
                if (rex.InnerException != null) {
                    var uaex = rex.InnerException as UnauthorizedAccessException;

                    if ((uaex != null) && rex.InnerException.Message.Contains(".json")) {
                        throw uaex;
                    }
                }

                throw;
            }
        }

		/// <summary>
		/// Returns true after a successful delete and forgets the path; a failed delete keeps the
		/// path and returns false.
		/// </summary>
		public bool DeleteBackupFile()
		{
			if (!string.IsNullOrEmpty(_autosaveFilename)) {
				try
				{
					File.Delete(_autosaveFilename);
					_autosaveFilename = null;
					return true;
				}
				catch
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Returns null, not an empty list, when the folder is missing or cannot be listed, so
		/// callers must check for null.
		/// </summary>
		public static List<string> FindBackupFiles()
		{
			try
			{
				var files = Directory.GetFiles(BackupFolder, "*.backup");
				return new List<string>(files);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Any global DataChanged message marks this project modified, whichever object raised it;
		/// Load suppresses these while it runs.
		/// </summary>
		private void onSystemNotification(IMessage message)
		{
			if(message.Subtype==MessageSubtype.DataChanged)
				SetModifiedFlag();
		}

		/// <summary>
		/// Shows a message and returns false at the first layer whose zone or hemisphere differs
		/// from the project's; returns true otherwise. The not-set state is taken once on entry, so
		/// while it holds each scanned layer copies its zone onto the project in turn instead of
		/// being compared.
		/// </summary>
		bool checkUtmZoneInfo()
		{
            //Project is sent the first UTM Zone (yet is still limited to a single zone)
		    bool isUtmZoneStillNotSet = !CoordsConvert.IsUtmZone(UtmZone) || string.IsNullOrEmpty(UtmNs);

			//Test layer UTM ZOne matches the overall zone
			//if good, add and set the overall zone if necessary.
			if (ElevationLayers != null)
			{
				// Elevation layers without a valid zone are given the project's zone before the
				// comparison.
				foreach (ElevationLayerVariables layer in ElevationLayers)
				{
				    if (isUtmZoneStillNotSet)
				    {
				        UtmZone = layer.GridLayer.UtmZone;
				        UtmNs = layer.GridLayer.UtmNS;
                    }

				    var egl = layer.GridLayer;
				    if (!CoordsConvert.IsUtmZone(egl.UtmZone)) {
				        egl.UtmZone = UtmZone;
				        egl.UtmNS = UtmNs;
				    }

				    if (egl.UtmZone != UtmZone || egl.UtmNS != UtmNs)
				    {
						MessageBoxHelper.Show($"You cannot add a layer from an incorrect UTM Zone or from the incorrect hemisphere. :: Zone is " + egl.UtmZone + " (must be " + UtmZone + "),  :: Hemi is " + egl.UtmNS + " (must be " + UtmNs + ").");
						return false;
					}
				}
			}
			if (BoundaryLayers != null) {
				// Boundary layers without a MultiBoundary are neither adopted nor checked.
				foreach (var layer in BoundaryLayers) {
					var lyr = (BoundaryLayerVariables)layer;
				    if (isUtmZoneStillNotSet && lyr.MultiBoundary != null)
				    {
				        UtmZone = lyr.MultiBoundary.UtmZone;
				        UtmNs = lyr.MultiBoundary.UtmNs;
				    }
				    else if (lyr.MultiBoundary != null)
				    {
				        if (lyr.MultiBoundary.UtmZone != UtmZone || lyr.MultiBoundary.UtmNs != UtmNs) {
				            MessageBoxHelper.Show($"You cannot add a layer with an incorrect UTM Zone or from the incorrect hemisphere. :: Zone is " + lyr.MultiBoundary.UtmZone + " (must be " + UtmZone + "),  :: Hemi is " + lyr.MultiBoundary.UtmNs + " (must be " + UtmNs + ").");
				            return false;
				        }
				    }
				}
			}
			if (RegionLayers != null) {
				foreach (var layer in RegionLayers) {
					var lyr = (RegionLayerVariables)layer;
				    if (isUtmZoneStillNotSet)
				    {
				        UtmZone = lyr.UtmZone;
				        UtmNs = lyr.UtmNs;
				    }
				    else if (lyr.UtmZone != UtmZone || lyr.UtmNs != UtmNs) {
						MessageBoxHelper.Show($"You cannot add a layer with an incorrect UTM Zone or from the incorrect hemisphere. :: Zone is " + lyr.UtmZone + " (must be " + UtmZone + "),  :: Hemi is " + lyr.UtmNs + " (must be " + UtmNs + ").");
						return false;
					}
				}
			}
			if (OverlayLayers != null) {
				foreach (var layer in OverlayLayers) {
					// Overlays that are not geometry layers are ignored; a geometry layer with
					// zone 0 or less takes the project's zone.
					if (layer is IGeometryLayer ilayer) {
				        if (isUtmZoneStillNotSet)
				        {
				            UtmZone = ilayer.UtmZone;
				            UtmNs = ilayer.UtmNs;
                        }
				        else if (ilayer.UtmZone <= 0) {
						    ilayer.UtmZone = UtmZone;
						    ilayer.UtmNs = UtmNs;
						} else if (ilayer.UtmZone != UtmZone || ilayer.UtmNs != UtmNs) {
							MessageBoxHelper.Show($"You cannot add a layer with an incorrect UTM Zone or from the incorrect hemisphere. :: Zone is " + ilayer.UtmZone + " (must be " + UtmZone + "),  :: Hemi is " + ilayer.UtmNs + " (must be " + UtmNs + ").");
							return false;
						}
					}
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Removes the handlers, disposes every layer that is disposable, and stops the timer
		/// before disposing it so that no further tick starts.
		/// </summary>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if (!Disposed) {
				BoundaryLayers.CollectionChanged -=boundaryLayers_CollectionChanged;
				ElevationLayers.CollectionChanged -=elevationLayers_CollectionChanged;
				RegionLayers.CollectionChanged -=regionLayers_CollectionChanged;
				OverlayLayers.CollectionChanged -=overlayLayers_CollectionChanged;
				Notifier.SystemNotification -= onSystemNotification;

				foreach (var layer in
					BoundaryLayers.Concat(ElevationLayers).Concat(RegionLayers).Concat(OverlayLayers)) {
					(layer as IDisposable)?.Dispose();
				}

				_backgroundSaver?.Change(-1, -1);
				_backgroundSaver?.Dispose();

				// The field is nulled only on an explicit dispose; doBackgroundSave also checks
				// Disposed before re-arming.
				if (disposing) _backgroundSaver = null;
				Disposed = true;
			}
		}

		public override bool Equals(object obj) => Equals(obj as ProjectVariables);
		/// <summary>
		/// Compares scalar state, all four collections, the print settings and the header.
		/// IsReadOnly reads the file attribute and _backupFilename includes the current minute, so
		/// the result can change between calls without any edit.
		/// </summary>
		public bool Equals(ProjectVariables other) {
			return other != null &&
				   UtmZone == other.UtmZone &&
				   UtmNs == other.UtmNs &&
				   IsUtmZoneDefined == other.IsUtmZoneDefined &&
				   EqualityComparer<LayerVariablesCollection>.Default.Equals(BoundaryLayers, other.BoundaryLayers) &&
				   EqualityComparer<LayerVariablesCollection>.Default.Equals(ElevationLayers, other.ElevationLayers) &&
				   EqualityComparer<LayerVariablesCollection>.Default.Equals(RegionLayers, other.RegionLayers) &&
				   EqualityComparer<LayerVariablesCollection>.Default.Equals(OverlayLayers, other.OverlayLayers) &&
				   EqualityComparer<PrintVariables>.Default.Equals(PrintVariables, other.PrintVariables) &&
				   CanDesignSurface == other.CanDesignSurface &&
				   CanDesignDrainage == other.CanDesignDrainage &&
				   CanExportGuidanceLines == other.CanExportGuidanceLines &&
				   AutoSavePeriod == other.AutoSavePeriod &&
				   Compressed == other.Compressed &&
				   WriteHeader == other.WriteHeader &&
				   EqualityComparer<ProjectFileHeader>.Default.Equals(Header, other.Header) &&
				   IgnoreIsModifiedChanges == other.IgnoreIsModifiedChanges &&
				   IsModified == other.IsModified &&
				   Filename == other.Filename &&
				   IsReadOnly == other.IsReadOnly &&
				   _backupFilename == other._backupFilename &&
				   AllLayers.SequenceEqual(other.AllLayers);
		}

		/// <summary>
		/// Combines only scalar members that Equals also compares, so objects equal under Equals
		/// get the same code.
		/// </summary>
		public override int GetHashCode() {
			var hashCode = 134254220;
			hashCode = hashCode * -1521134295 + UtmZone.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UtmNs);
			hashCode = hashCode * -1521134295 + IsUtmZoneDefined.GetHashCode();
			hashCode = hashCode * -1521134295 + CanDesignSurface.GetHashCode();
			hashCode = hashCode * -1521134295 + CanDesignDrainage.GetHashCode();
			hashCode = hashCode * -1521134295 + CanExportGuidanceLines.GetHashCode();
			hashCode = hashCode * -1521134295 + AutoSavePeriod.GetHashCode();
			hashCode = hashCode * -1521134295 + Compressed.GetHashCode();
			hashCode = hashCode * -1521134295 + WriteHeader.GetHashCode();
			hashCode = hashCode * -1521134295 + IgnoreIsModifiedChanges.GetHashCode();
			hashCode = hashCode * -1521134295 + IsModified.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Filename);
			hashCode = hashCode * -1521134295 + IsReadOnly.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_backupFilename);
			return hashCode;
		}

		/// <summary>
		/// EqualityComparer&lt;T&gt;.Default treats two nulls as equal and null versus non-null as
		/// unequal before calling Equals.
		/// </summary>
		public static bool operator ==(ProjectVariables left, ProjectVariables right) {
			return EqualityComparer<ProjectVariables>.Default.Equals(left, right);
		}

		public static bool operator !=(ProjectVariables left, ProjectVariables right) {
			return !(left == right);
		}
	}
}
