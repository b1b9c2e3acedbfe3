using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlRegionSelection;
using ControlTransformSurface;
using ControlWarpSurface;
using DotSpatial.Projections;
using ElevationCsvLib;
using JdEicHelpers;
using MapLib;
using Messaging;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using ControlGradeDesign.Windows;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ControlLoadTciProject;

namespace ControlGradeDesign
{
  public partial class ctrlGradeDesign : CommonWindows.HelperCode.NotifyableUserControl
  {
    #region private class CredentialHelper

    private delegate void OnNotifyDelegate(IMessage logEntry);

    #endregion private class CredentialHelper

    #region Private Methods

    private void psdImportCustomerGradedDesignedRcd_Click(object sender, RoutedEventArgs e)
    {
      BusyIndicationStatus.ShowBusyIndicator = true;
      var worker = new System.ComponentModel.BackgroundWorker();
      worker.DoWork += (s, args) =>
      {
        var path = PerJobSaveAndRestore.GetPerJobSettingsFilePath(string.Empty, "PsdInitialDirectories");
        // With no settings file the result is null. Completion then reports an unexpected result
        // rather than "no data".
        if (!File.Exists(path)) args.Result = null;
        else
        {
          string? initialPath = null;
          if (!FilterData.TryGetInitialDirectory(path, "RcdLocation", ref initialPath)
              || !Directory.Exists(initialPath))
          {
            // A missing or unknown RCD location gives an empty list, which completion reports as
            // "no valid survey data".
            args.Result = new List<Tuple<string, List<double[]>>>();
            return;
          }
          var builder = System.Text.Encodings.Web.JavaScriptEncoder.Create(
              System.Text.Unicode.UnicodeRanges.BasicLatin,
              System.Text.Unicode.UnicodeRanges.Arrows);
          var options = new System.Text.Json.JsonSerializerOptions
          {
            Encoder = builder
          };
          var csvDataList = new List<Tuple<string, List<double[]>>>();
          // Only top-level folders whose names start with "RCD" are searched. Each one must hold
          // 01_SessionData/Sites/Site1.json, or it is skipped.
          foreach (var directoryInfo in new DirectoryInfo(initialPath).EnumerateDirectories("RCD*", SearchOption.TopDirectoryOnly))
          {
            var sbFilename = Path.Combine(directoryInfo.FullName, "01_SessionData", "Sites", "Site1.json");
            if (!File.Exists(sbFilename)) continue;

            var filename = File.ReadAllText(sbFilename);

            object? contents = System.Text.Json.JsonSerializer.Deserialize(filename, typeof(System.Text.Json.JsonDocument), options);
            if (contents == null || contents is System.Text.Json.JsonDocument == false) continue;

            var ptr = ((System.Text.Json.JsonDocument)contents).RootElement;
            if (ptr.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

            // GetProperty throws when the key is absent. That exception ends DoWork, and
            // completion shows its message.
            var elev_ptr = ptr.GetProperty("elevationSurfacePaths");
            if (elev_ptr.ValueKind != System.Text.Json.JsonValueKind.Array)
              continue;
            const string XYZTYPE = ".gz.xyz";
            foreach (var item in elev_ptr.EnumerateArray())
            {
              if (item.ValueKind != System.Text.Json.JsonValueKind.String)
                continue;
              string surfacePath = item.GetString() ?? string.Empty;
              if (!surfacePath.EndsWith(XYZTYPE, StringComparison.InvariantCultureIgnoreCase))
                continue;
              // The ".gz.xyz" suffix is removed before the name is handed to LoadRcdFile. Entries
              // with no points are dropped.
              var data = LoadRcdFile(directoryInfo.FullName, path, surfacePath.Substring(0, surfacePath.Length - XYZTYPE.Length));
              if (data != null && data.Count > 0)
                csvDataList.Add(Tuple.Create(surfacePath, data));
            }
          }
          args.Result = csvDataList;
        }
      };
      worker.RunWorkerCompleted += (s, args) =>
      {
        BusyIndicationStatus.ShowBusyIndicator = false;
        if (!args.Cancelled)
        {
          if (args.Error != null)
          {
            MessageBox.Show(_parentWindow, args.Error.Message);
          }
          else if (args.Result is List<Tuple<string, List<double[]>>> csvData)
          {
            // Only the first folder's points are checked here. The zone below is worked out from
            // that same first entry, so it must not be empty.
            if (csvData.Count == 0 || csvData[0]?.Item2?.Any() != true)
            {
              MessageBox.Show(_parentWindow, "No valid survey data could be found in this RCD folder.");
            }
            else
            {
              List<Tuple<string, PointsStore, RasterStore>> stores = new List<Tuple<string, PointsStore, RasterStore>>(csvData.Count);
              int utmZone = -1;
              string utmNs = "N";
              if (ProjVars.UtmZone > 0)
              {
                utmZone = ProjVars.UtmZone;
                utmNs = ProjVars.UtmNs;
              }
              else
              {
                // With no project zone set, the zone is taken from the average X and Y of the
                // first file's points. It is then saved on ProjVars, so later imports reuse it
                // rather than working it out again.
                double utmX = csvData[0].Item2.Average(a => a[0]);
                double utmY = csvData[0].Item2.Average(a => a[1]);
                utmZone = CoordsConvert.GetUtmZone(new Point(utmX, utmY));
                // The hemisphere comes from the sign of the average Y: zero or above counts as
                // north.
                utmNs = utmY >= 0 ? "N" : "S";
                ProjVars.UtmZone = utmZone;
                ProjVars.UtmNs = utmNs;
              }

              foreach (var csvDataItem in csvData)
              {
                PointsStore pointsStore = new PointsStore();
                for (int i = 0, iiMax = csvDataItem.Item2.Count; i < iiMax; ++i)
                {
                  // Every point is converted into the one chosen zone, including points from other
                  // files whose positions might fall in a different zone.
                  var utm = CoordsConvert.ConvertLlToUtm(new Point(csvDataItem.Item2[i][0], csvDataItem.Item2[i][1]),
                       utmZone, string.Empty);
                  pointsStore.AddPoint(new CommonLib.HelperCode.XYZPoint(utm.X, utm.Y, csvDataItem.Item2[i][2]));
                }
                pointsStore.UTMNS = utmNs;
                pointsStore.UTMZone = utmZone;
                stores.Add(Tuple.Create<string, PointsStore, RasterStore>(csvDataItem.Item1, pointsStore, null));
              }
              // Sorted by the surface path string, so the window lists the files in a fixed order
              // whatever order the folders were enumerated in.
              stores = stores.OrderBy(o => o.Item1).ToList();
              var win = new ControlGradeDesign.Windows.WindowSurfaceElevationPoints(stores, this.IsInPreviewMode);
              win.ImportSurfaceEvent += this.windowSurfaceFromPoints_ImportSurfaceEvent;
              win.Owner = Window.GetWindow(this);
              if (ProjVars.UtmZone > 0)
              {
                win.UTMZone = ProjVars.UtmZone;
                win.UTMNS = ProjVars.UtmNs;
              }
              win.ShowDialog();
              // Unsubscribed after the modal dialog closes, so the closed window keeps no
              // reference to this control.
              win.ImportSurfaceEvent -= this.windowSurfaceFromPoints_ImportSurfaceEvent;
            }
          }
          else
          {
            MessageBox.Show(_parentWindow, "The result from the RCD import was unexpected");
          }
        }
        BusyIndicationStatus.IsCancelled = false;
        BusyIndicationStatus.AllowCancel = false;
      };
      worker.RunWorkerAsync();
    }

    /// <summary>
    /// Reads the gzip-compressed XYZ surface file name + ".gz.xyz" in the RCD folder: one point a
    /// line, x, y and z separated by commas, spaces or tabs; lines that do not parse are skipped.
    /// Null when the file is missing. The settings file path names the job the folder was
    /// remembered for and is not needed to find the file.
    /// </summary>
    private static List<double[]>? LoadRcdFile(string rcdFolder, string settingsPath, string name)
    {
      var filename = Path.Combine(rcdFolder, name + ".gz.xyz");
      if (!File.Exists(filename))
        return null;

      var points = new List<double[]>();
      using (var stream = new System.IO.Compression.GZipStream(File.OpenRead(filename), System.IO.Compression.CompressionMode.Decompress))
      using (var reader = new StreamReader(stream))
      {
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
          var parts = line.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
          if (parts.Length >= 3
              && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
              && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
              && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z))
          {
            points.Add(new[] { x, y, z });
          }
        }
      }
      return points;
    }

    private async Task OverlayManager_ImportCsvAction(bool performGridBasedThinning, bool isGuide, ControlOverlays.CsvType csvType, double polylineWidth, LayerVariablesCollection layers, List<string> filenames)
    {
      if (filenames == null || filenames.Count == 0)
      {
        MessageBoxHelper.Show("Wait, there are no files present?");
        return;
      }

      // Only the first file is checked here. The others are checked one by one in the loop below,
      // and missing ones are skipped without a message.
      if (!File.Exists(filenames[0]))
      {
        MessageBoxHelper.Show($"The file '{filenames[0]}' does not appear to exist?");
        return;
      }

      // The column dialog previews the first 100 lines, spread evenly over the files.
      var err = CommonLib.HelperCode.IO.FileIoHelpers.ReadEvenSpreadOfFirstLinesFromTextFiles(filenames, 100, out string actualFix);

      if (err.Length > 0)
      {
        MessageBoxHelper.Show($"Bad file read result: {err}", "Problem reading file.");
        return;
      }

      // With no project zone defined, the dialog starts on zone 1 south.
      ElevationCsvLib.WindowImportCsv win = new ElevationCsvLib.WindowImportCsv(actualFix, new ImportSettings_PointXYZdata()
      {
        FileCount = filenames.Count,
        ManualUtmHemisphere = ProjVars.IsUtmZoneDefined ? ProjVars.UtmNs : "S",
        ManualUtmZone = ProjVars.IsUtmZoneDefined ? ProjVars.UtmZone : 1,
        FieldDelimiter = ElevationCsvLib.WindowImportCsv.GetBestDelimeter(actualFix),
        DecimalSeparator = ElevationCsvLib.WindowImportCsv.GetBestDecimalSeparator(actualFix)
      })
      {
        IsGuide = isGuide,
        AllowZValueFiltering = !isGuide,
        Owner = this._parentWindow
      };
      win.ShowDialog();

      if (win.FileOpenDefinition != null)
      {
        List<Tuple<string, PointsStore?, RasterStore?>?> newStores = new List<Tuple<string, PointsStore?, RasterStore?>?>();
        foreach (var filename in filenames)
        {
          if (File.Exists(filename))
          {
            win.FileOpenDefinition.Filename = filename;
            // CurrentCulture is swapped so the reader parses numbers with the separator chosen in
            // the dialog. The saved copy is put back in finally, even when reading throws.
            var existingCsyLocal = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
            try
            {
              BusyIndicationStatus.Start("Processing CSV");
              var definition = win.FileOpenDefinition;
              var cult = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
              cult.NumberFormat.NumberDecimalSeparator = (definition.DecimalSeparator == ImportDecimalSeparators.Period) ? "." : ",";
              // The group separator is set to the other symbol so it never equals the decimal
              // separator. For example, a "," decimal gets a "." group separator.
              cult.NumberFormat.NumberGroupSeparator = (definition.DecimalSeparator == ImportDecimalSeparators.Period) ? "," : ".";
              System.Globalization.CultureInfo.CurrentCulture = cult;
              var loadTask = new PointLoadTask { definition = definition, context = new PointLoadContext { performGridBasedThinning = performGridBasedThinning, owner = this } };
              PointsStore? store = await System.Threading.Tasks.Task.Run(() => loadTask.LoadPoints());
              BusyIndicationStatus.FinishAndResetCancelled();
              if (store != null)
              {
                // An empty store rejects a surface file, but a guide import still accepts it.
                if (store.NumberOfPoints == 0 && !isGuide) //guides can now be empty!
                {
                  MessageBoxHelper.Show("Could not find any valid elevations in " + filename, ":-(");
                  continue;
                }
                newStores.Add(new Tuple<string, PointsStore?, RasterStore?>(filename, store, null));
              }
            }
            catch (Exception e)
            {
              BusyIndicationStatus.FinishAndResetCancelled();
              MessageBoxHelper.Show(e.Message, "Problem reading " + Path.GetFileName(filename));
            }
            finally
            {
              System.Globalization.CultureInfo.CurrentCulture = existingCsyLocal;
            }
          }
        }
        if (newStores.Count > 0)
        {
          if (isGuide)
          {
            // A guide import uses only the first file read. Any further files are read but
            // ignored.
            List<CommonLib.HelperCode.XYZPoint> points = newStores[0]!.Item2!.Points.ToList();
            try
            {
              ControlGradeDesign.Actions.Overlays.LayerType layerType = ControlGradeDesign.Actions.Overlays.LayerType.Overlay;
              // A file name is passed only for polygon imports (the polygon importer reads the file
              // itself), and it is always the first name given, even if that file failed to read.
              string filenameForPc4 = (csvType == ControlOverlays.CsvType.Polygon ? filenames.FirstOrDefault() : string.Empty) ?? string.Empty;
              var action = new ControlGradeDesign.Actions.Overlays.ImportCsv(layers, (int)layerType,
                  filenameForPc4, newStores[0]!.Item2!.UTMZone, newStores[0]!.Item2!.UTMNS,
                  csvType, polylineWidth, points);

              if (ActionManager.Execute(action))
              {
                synchronizeMapperWithLayerList(ProjVars.OverlayLayers, false, false);
              }
            }
            catch (Exception ex)
            {
              CommonLib.Telemetry.TrackException(ex);
              string errMessage = string.Format("CSV import has failed: {0}", ex.Message);
              MessageBox.Show(this._parentWindow, errMessage, "Import CSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            return;
          }
          var win2 = new ControlGradeDesign.Windows.WindowSurfaceElevationPoints(newStores, this.IsInPreviewMode) { Owner = Window.GetWindow(this) };
          win2.ImportSurfaceEvent += this.windowSurfaceFromPoints_ImportSurfaceEvent;
          // The shift-lines section is hidden when grid-based thinning is requested.
          win2.ShiftLinesSectionVisibility = (performGridBasedThinning ? Visibility.Collapsed : Visibility.Visible);
          if (ProjVars.UtmZone > 0)
          {
            win2.UTMZone = ProjVars.UtmZone;
            win2.UTMNS = ProjVars.UtmNs;
          }
          win2.ShowDialog();
          win2.ImportSurfaceEvent -= this.windowSurfaceFromPoints_ImportSurfaceEvent;
        }
      }
    }

    private async Task PreviewModeCredentialSetupAsync(bool preview)
    {
      try
      {
        string? result = await CredentialsWindow.CheckUnlockCode();
        // A message is shown and the preview property is coerced only when not in preview mode and
        // the unlock check returns text.
        if (!preview && !string.IsNullOrWhiteSpace(result))
        {
          CommonLib.HelperCode.MessageBoxHelper.Show(result);
          // Coerced on the UI thread, because this method may resume on another thread after the
          // await.
          CommonWindows.HelperCode.DispatcherHelper.RunOnUI(() => { CoerceValue(IsInPreviewModeProperty); });
        }
      }
      catch (Exception ex)
      {
        CommonLib.Telemetry.TrackException(ex);
      }
    }

    /// <summary>
    /// Rebuilds the sublist for one layer type, putting a layer built from the exception's grid in
    /// place of the layer whose GridLayer matches it. All other entries and their order are kept.
    /// Throws if the exception is null, if no layer matches, or if no sublist exists for the type.
    /// Returns the Layer of every old entry, the replaced one included.
    /// </summary>
#if false // never called; needs ElevationLayerVariablesCollection, IElevationLayer, LayerType and an ElevationLayers sublist API, which exist nowhere
    private List<IElevationLayer?>? ReplaceElevationWithGridLayerThrowIfFailed(LayerType layer, SerializableGridLayer.GridSerializerException? gridSerializerException, out ElevationLayerVariablesCollection newCollection)
    {
      if (gridSerializerException == null)
        throw new ArgumentNullException(nameof(gridSerializerException));
      var collection = ProjVars.ElevationLayers.GetLayers(layer);
      int index = collection.FindIndex(e => e.GridLayer == gridSerializerException.SerializableGridLayer);
      if (index == -1)
        throw new InvalidOperationException("Failed to locate layer");
      // Stays -1 when nothing is selected, and is then passed on to RaiseLayersChanged as -1.
      int? selectedToReselect = -1;
      int onlySelected = collection.Count(sl => sl.IsSelected);
      ElevationLayerVariablesCollection? layers = ProjVars.ElevationLayers.Sublists.FirstOrDefault(sub => sub.LayerType == layer);
      if (layers == null)
        throw new InvalidOperationException("Failed to locate relevant sublist");
      ElevationLayerVariablesCollection newLayers = new ElevationLayerVariablesCollection(layer);
      int newSelected = 0;
      for (int i = 0; i < collection.Count; i++)
      {
        var existing = collection[i];
        if (i != index)
          newLayers.Add(existing);
        else
          newLayers.Add(
            new ElevationLayerVariables(layer, null, gridSerializerException.SerializableGridLayer, LayerVariablesCollection.PropertyChanged, false,
            existing.IsVisible, existing.IsLocked, existing.IsSelected, 0, existing.ColorRampMethod, 0, 0, 1, existing.Json,
            existing.GridIsUtm, existing.GridWidthX, existing.GridWidthY, existing.GridAngle)
          );
      }
      // Walks from the end so the entries nearest the end keep their selection. Only as many stay
      // selected as were selected before, and the rest are cleared. For example, with 1 selected
      // before and entries 2 and 4 now selected, entry 4 stays selected and entry 2 is cleared.
      for (int i = newLayers.Count - 1; i >= 0; --i)
      {
        if (newLayers[i].IsSelected)
        {
          if (++newSelected > onlySelected)
            newLayers[i].IsSelected = false;
          else
            selectedToReselect = i;
        }
      }
      // Gathered before Replace so the caller still holds the old layers once the sublist has
      // switched to the new entries.
      var itemsToAdd = collection.Select(el => el.Layer).ToList(); //do NOT dispose of these!  They are handed off now
      layers.Replace(newLayers);
      // Raised only after Replace, so listeners see the new entries and the index of the selection
      // that was kept.
      ProjVars.ElevationLayers.RaiseLayersChanged(layer, null, selectedToReselect);
      newCollection = newLayers;
      return itemsToAdd;
    }
#endif
    #endregion Private Methods

    #region Redirect IWindowToolbar (hiding some details...)

    /// <summary>
    /// A container of an editor: the editor itself and the control that hosts it.
    /// </summary>
    private class Container2D
    {
      public object Editor;
      public object ParentControl;
    }

    /// <summary>
    /// A host control whose parent is an overlay editor.
    /// </summary>
    private class OverlayEditor2D
    {
      public OverlayEditor ParentControl;
    }

    private (GeometryEditor2? editor, OverlayEditor? overlayEditor, OverlayEditMode? overlayEditMode) CurrentOverlayMode()
    {
      // While the points-surface window is open, there is no editor to return.
      if (this.windowSurfaceFromPoints != null)
        return (null, null, null);

      GeometryEditor2 editor;
      OverlayEditor? overlayEditor = null;

      // While the busy-indicator window is present, it supplies the editor in place of the overlay
      // container.
      if (m_Window_BusyIndicator != null)
      {
        editor = (GeometryEditor2)m_Window_BusyIndicator.Editor;
        if (m_Window_BusyIndicator.ParentControl is OverlayEditor2D overlayHelper)
          overlayEditor = overlayHelper.ParentControl;
      }
      else
      {
        if (overlayEditorContainer != null)
        {
          overlayEditor = overlayEditorContainer as OverlayEditor;

          if (overlayEditor != null)
          {
            editor = overlayEditor.Layer?.Editor as GeometryEditor2;
          }
          else
          {
            // The cast assumes Content is a Container2D whenever no OverlayEditor is found.
            editor = (this.Content as Container2D)!.Editor as GeometryEditor2;
          }
        }
        else
        {
          editor = (this.Content as Container2D)!.Editor as GeometryEditor2;
        }
      }
      return (editor, overlayEditor, overlayEditor?.EditMode);
    }

    #endregion Redirect IWindowToolbar (hiding some details...)

  }
}
