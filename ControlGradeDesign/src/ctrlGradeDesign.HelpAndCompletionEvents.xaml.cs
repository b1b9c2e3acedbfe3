/*
 * Handles the end of grade-design tools, the help menu, the manual download and a few setup
 * actions for the grade design control. When a tool finishes or a child window closes, its handler
 * unchecks the toolbar button that started it. Some handlers also reset the map cursor, return
 * focus to the main window, or push the active elevation layers to the mapper again. When the
 * autodrains tool finishes, its result layer is added through ActionManager and can be opened for
 * editing. Pressing help checks the manual folder against KnownManualFilenames, offers a download,
 * downloads through downloadManual and opens the newest copy that exists with openLatestManual.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using CommonWindows;
using ControlGradeDesign.Actions.Layers;
using ControlGradeDesign.Actions.Overlays;
using ControlGradeDesign.Windows;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.AutodrainsTool;
using GlobalLib;
using GradeDesignProjectVariables;
using JdEicHelpers;
using Mapper.HelperCode;
using NGettext.Wpf;
using Ookii.Dialogs.Wpf;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using static CommonLib.HelperCode.CoordsConvert;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
  public partial class ctrlGradeDesign : global::CommonWindows.HelperCode.NotifyableUserControl
  {
    #region EventHandlers

    /// <summary>
    /// Each tool completion handler unchecks the toggle button that started the tool, so the button
    /// no longer shows the tool as running.
    /// </summary>
    void onAspectCompleted(object sender)
    {
      buttonAspect.IsChecked = false;
    }
    void onSlopeCompleted(object sender)
    {
      buttonSlope.IsChecked = false;
    }
    void onDirectionalSlopeCompleted(object sender)
    {
      buttonDirectionalSlope.IsChecked = false;
    }
    void onDirectionalDepressionsCompleted(object sender)
    {
      buttonDirectionalDepressions.IsChecked = false;
    }
    void onWettingFrontCompleted(object sender)
    {
      buttonWettingFront.IsChecked = false;
    }
    void onExpandLayerCompleted(object sender)
    {
      buttonExpandSurface.IsChecked = false;
    }
    void onResampleLayerCompleted(object sender)
    {
      // Resampling changes the data of the active elevation layers, so those layers are sent to
      // the mapper again after the button is reset.
      buttonResampleSurface.IsChecked = false;
      // refresh layer
      var affectedLayers = ProjVars.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
      synchronizeMapperWithElevationLayerList(affectedLayers, false);
    }
    void onRegionBlendingCompleted(object sender)
    {
      // Region blending also rewrites the active elevation layers, so they are synchronized with
      // the mapper the same way as after resampling.
      buttonRegionBlending.IsChecked = false;

      // refresh layer
      var affectedLayers = ProjVars.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
      synchronizeMapperWithElevationLayerList(affectedLayers, false);
    }
    void onDepressionsBreachCompleted(object sender)
    {
      buttonDepressionsBreach.IsChecked = false;
    }
    void onBustGilgaisCompleted(object sender)
    {
      buttonBustGilgais.IsChecked = false;
    }
    void onAutodrainsCompleted(object sender)
    {
      // The button and cursor are reset before the checks below, so they are restored even when
      // the editor gives back no usable result.
      buttonCreateAutodrains.IsChecked = false;
      mapper.TypeOfCursor = MappingCursorType.Default;

      // Returns early unless the sender is an AutodrainsEditor whose Layer is AutodrainsData with
      // a ResultLayer of type LayerVariables; in that case no layer is added and the overlays tab
      // is not selected.
      if (!(sender is AutodrainsEditor editor && editor.Layer is AutodrainsData data && data.ResultLayer is LayerVariables layerResult)) return;
      // Clearing the selection first makes the new result layer the only selected overlay once it
      // is added.
      data.OverlayLayers.ClearSelection();

      layerResult.IsActive = true;
      layerResult.IsSelected = true;

      // The layer is added through ActionManager rather than directly to the collection, so it is
      // added only if Execute succeeds.
      var add = new AddLayer(data.OverlayLayers, layerResult);

      // If the add action fails, a warning beep sounds and the handler stops before any edit mode
      // or tab change happens.
      if (!ActionManager.Execute(add))
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
        return;
      }

      // Only when the user asked to edit the created layer, and its editor is an OverlayEditor,
      // does that editor become the active editor in Edit mode, with the overlay edit button as
      // the active tool.
      if (data.EditCreatedLayer && data.ResultLayer.Editor is OverlayEditor cr)
      {
        cr.EditMode = OverlayEditMode.Edit;
        // When editing finishes, the overlay edit button is unchecked, in the same way the tool
        // handlers above reset their buttons.
        cr.EditCompletedEvent += (_) =>
        {
          this.buttonOverlayEdit.IsChecked = false;
        };

        this._activeOverlayEditor = cr;
        this._activeOverlayEditor.EditMode = OverlayEditMode.Edit;
        this._activeToolButton = this.buttonOverlayEdit;
      }


      // show overlays tab
      this.layersTabControl.OverlaysTabItem.IsSelected = true;
      // The autodrains data is disposed only after the result layer has been added and any editor
      // has been set up, because the steps above still read it.
      data.Dispose();
    }
    void onDesignSurfaceStatsCompleted(object sender)
    {
      buttonDesignSurfaceStats.IsChecked = false;
      mapper.TypeOfCursor = MappingCursorType.Default;
    }
    void onAnalyzeHaulsCompleted(object sender)
    {
      buttonAnalyzeHauls.IsChecked = false;
      mapper.TypeOfCursor = MappingCursorType.Default;

      focusMainWindow();
    }



    /// <summary>
    /// The close handlers for child windows also clear _activeChildWindow, so no closed window is
    /// still held as the active child, and then give focus back to the main window.
    /// </summary>
    void onDifferenceSurfaceClosed(object sender, EventArgs args)
    {
      buttonCreateDifferenceSurface.IsChecked = false;
      _activeChildWindow = null;
      focusMainWindow();
    }

    void onCombineSurfacesClosed(object sender, EventArgs args)
    {
      buttonCreateCombinationSurface.IsChecked = false;
      _activeChildWindow = null;
      focusMainWindow();
    }


    void onExportControlFileClosed(object sender, EventArgs args)
    {
      buttonExportControlFile.IsChecked = false;
      _activeChildWindow = null;
      focusMainWindow();
    }
    #endregion EventHandlers

    /// <summary>
    /// Gives focus to the application's main window. Handlers call this after a tool or child
    /// window ends.
    /// </summary>
    public void focusMainWindow()
    {
      Application.Current.MainWindow.Focus();
    }

    /// <summary>
    /// Writes the first elevation layer to an in-memory stream with DataContractJsonSerializer and
    /// rewinds the stream. Nothing happens when there are no layers or when the first layer is not
    /// ElevationLayerVariables.
    /// </summary>
    void serializationTest()
    {
      // test serialization of variables
      var dat = ProjVars.ElevationLayers.Count > 0 ? ProjVars.ElevationLayers[0] as ElevationLayerVariables : null;
      if (dat != null)
      {
        var ser = new DataContractJsonSerializer(typeof(ElevationLayerVariables));
        var outStrm = new MemoryStream();
        ser.WriteObject(outStrm, dat);
        outStrm.Seek(0, SeekOrigin.Begin);
      }
    }

    /// <summary>
    /// Returns the UTM zone number for an import and sets utmNs to the hemisphere. A zone already
    /// set in the project (above zero) wins. Otherwise a null list means an unknown coordinate
    /// system and returns -1. An empty list lets the user pick from all zones, a single entry is
    /// used as it is, and several entries ask the user to choose. A cancelled dialog returns -1.
    /// </summary>
    private int getImportUtmZone(List<string> importUtmZones, out string utmNs)
    {
      var UtmZone = ProjVars.UtmZone;
      // utmNs starts as the project's hemisphere, so it is already set when the project zone is
      // returned without any prompt.
      utmNs = ProjVars.UtmNs;

      if (UtmZone <= 0) // means not set.
      {
        if (importUtmZones == null)
        {
          MessageBox.Show(_parentWindow, "File uses unknown/unsupported coordinate system.", "Import Error");
          return -1;
        }
        else
        {
          string selectedUtmZone;
          if (importUtmZones.Count == 0)
          {
            // Builds 120 entries. Southern zones are written as negative numbers and reversed so
            // they run from -60 to -1, followed by northern zones 1 to 60. For example, j=1 gives
            // longitudes -180 to -174, so the southern entry reads "-1 (180°W - 174°W - Southern
            // Hemisphere)".
            var allZones = new List<string>();
            // efficiency, schmefishency - this runs quick, and it's easiest to debug when they're in order by zone number
            for (int j = 1; j <= 60; j++)
            {
              var lonMin = -180 + (j - 1) * 6;
              var lonMax = -180 + (j) * 6;
              // The W/E letter depends only on the zone's western edge: zone 30 spans -6 to 0 and
              // gets W, while zone 31 starts at 0 and gets E.
              var we = lonMin < 0 ? "W" : "E";
              allZones.Add($"{-1 * j} ({Math.Abs(lonMin)}°{we} - {Math.Abs(lonMax)}°{we} - Southern Hemisphere)");
            }
            allZones.Reverse();
            for (int j = 1; j <= 60; j++)
            {
              var lonMin = -180 + (j - 1) * 6;
              var lonMax = -180 + (j) * 6;
              var we = lonMin < 0 ? "W" : "E";
              allZones.Add($"{j} ({lonMin}°{we} - {lonMax}°{we} - Northern Hemisphere)");
            }

            var zoneWin = new WindowSelectSingleItemFromList(allZones)
            {
              SelectionWindowTitle = "UTM Zone Selection",
              WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            };
            zoneWin.PromptText = $"Your data does not seem to have any UTM zone info associated with it!\nPlease choose the zone you want this data in.";
            zoneWin.ShowDialog();
            if (zoneWin.IsCancelled) return -1;
            // The text before the first space is the signed zone number. For example, choosing
            // zone 55 south gives "-55 (144°E - 150°E ...)", which parses to -55, so utmNs becomes
            // "S" and 55 is returned.
            var asInt = int.Parse(zoneWin.ListSelection.Split(' ')[0]);
            utmNs = asInt < 0 ? "S" : "N";
            return Math.Abs(asInt);
          }
          else
          {
            // A single candidate zone is used without asking; the dialog appears only when the
            // data spans more than one zone.
            selectedUtmZone = importUtmZones[0];
            if (importUtmZones.Count > 1)
            {
              var zoneWin = new WindowSelectSingleItemFromList(importUtmZones)
              {
                SelectionWindowTitle = "UTM Zone Selection",
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
              };
              zoneWin.PromptText = $"Your data appears to cross UTM zone boundaries!\nPlease choose the zone you want this data in.";
              zoneWin.ShowDialog();
              if (zoneWin.IsCancelled) return -1;
              selectedUtmZone = zoneWin.ListSelection;
            }
          }
          // Both the single and the chosen candidate are parsed by CoordsConvert.ParseUtmZoneNs,
          // which returns the zone number and writes the hemisphere to utmNs.
          UtmZone = CommonLib.HelperCode.CoordsConvert.ParseUtmZoneNs(selectedUtmZone, out utmNs);
        }
      }

      return UtmZone;
    }

    /// <summary>
    /// Each social link handler records usage under the "Help" category and then opens the address
    /// with Process.Start, which hands it to the system's default handler.
    /// </summary>
    private void menuItemFacebookPts_Click(object sender, RoutedEventArgs e)
    {
      Telemetry.TrackFunctionUsage("Help", "Facebook");
      Process.Start("http://facebook.com/examplecompany");
    }

    private void menuItemTwitterPts_Click(object sender, RoutedEventArgs e)
    {
      Telemetry.TrackFunctionUsage("Help", "TwitterPTS");
      Process.Start("http://twitter.com/examplecompany_social");
    }

    private void menuItemHelpTwitterSOLRORADesign_Click(object sender, RoutedEventArgs e)
    {
      Telemetry.TrackFunctionUsage("Help", "TwitterSOLRORADesign");
      Process.Start("http://twitter.com/SOLRORADesign");
    }

    /// <summary>
    /// Clicking the image does the same as the matching menu item and uses the same telemetry name,
    /// so both are counted together.
    /// </summary>
    private void twitterSOLRORADesign_MouseDown(object sender, MouseButtonEventArgs e)
    {
      Telemetry.TrackFunctionUsage("Help", "TwitterSOLRORADesign");
      Process.Start("http://twitter.com/SOLRORADesign");
    }

    private void menuItemHelpAbout_Click(object sender, RoutedEventArgs e)
    {
      Telemetry.TrackFunctionUsage("Help", "About");
      // The About window is owned by the parent window and opened modally through openWindow.
      var window = new Windows.WindowAbout();
      window.Owner = _parentWindow;
      openWindow(window, showDialog: true);
    }

    private void buttonImportElevationFromRcd_Click(object sender, RoutedEventArgs e)
    {
      importElevationFromRcd();
    }

    private void menuItemChangeLog_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        Telemetry.TrackFunctionUsage("Help", "ChangeLog");
        // The change log is looked for in the folder of the executing assembly. If it is missing
        // or fails to open, the exception is logged and its message is shown.
        Process.Start(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "changelog.txt"));
      }
      catch (Exception ex)
      {
        Telemetry.TrackException(ex);
        MessageBox.Show(_parentWindow, "Could not access the change log." + Environment.NewLine + ex.Message, "Grrrr");
      }
    }

    /// <summary>
    /// These three properties wrap dependency properties. The manual code treats
    /// KnownManualFilenames as oldest first: Last() is taken as the latest edition, and
    /// openLatestManual searches from the end.
    /// </summary>
    public string[] KnownManualFilenames { get { return (string[])GetValue(KnownFilenamesProperty); } set { SetValue(KnownFilenamesProperty, value); } }

    public bool IsManualDownloaded { get { return (bool)GetValue(IsManualDownloadedProperty); } set { SetValue(IsManualDownloadedProperty, value); } }

    public bool IsLatestManualDownloaded { get { return (bool)GetValue(IsLatestManualDownloadedProperty); } set { SetValue(IsLatestManualDownloadedProperty, value); } }

    /// <summary>
    /// There are three cases. If no known manual file exists, the user is asked to download one and
    /// the latest is opened only after a Yes. If older files exist but not the latest, the user is
    /// asked to download it, and the newest copy present is opened either way. If the latest
    /// exists, it opens at once. Last() needs at least one known filename.
    /// </summary>
    private void help_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      Telemetry.TrackFunctionUsage("Help", "Manual");

      string filesize = "3mb";
      var url = "https://downloads.example/manuals/SOLRORA-DesignManual-v1.1.pdf";
      string latestVersion = KnownManualFilenames.Last();
      if (!KnownManualFilenames.Any(k => File.Exists("../m/" + k)))
        MessageBoxHelper.Show(_("We need to download the manual ({0}). Would you like to proceed?", filesize) + Environment.NewLine + _("(You can also download it on SOLRORA.com)"),
          _("Manual available for download"), MessageBoxButton.YesNo, async result =>
          {
            if (result == MessageBoxResult.Yes)
            {
              // The download is awaited before opening, so openLatestManual sees the new file. If
              // the download fails, there is still no file and nothing opens.
              await downloadManual(url, "../m/" + latestVersion);
              openLatestManual(KnownManualFilenames);
            }
          });
      else if (!File.Exists("../m/" + latestVersion))
        MessageBoxHelper.Show(_("There's a newer edition of the manual that better applies to the installed program. Would you like to download it? ({0}) If not, we'll just use the older manual that's already downloaded.", filesize),
          _("Manual available for download"), MessageBoxButton.YesNo, async result =>
          {
            if (result == MessageBoxResult.Yes)
              await downloadManual(url, "../m/" + latestVersion);
            openLatestManual(KnownManualFilenames);
          });
      else
        openLatestManual(KnownManualFilenames);

    }

    private void menuReport_Click(object sender, RoutedEventArgs e)
    {
      // Opens at most one report window, non-modally, so the user can keep working while it is
      // open.
      if (!WindowReport.IsOpen)
      {
        // Empty error text makes the report window a plain feedback form.
        WindowReport window = new WindowReport(string.Empty, null, string.Empty) { Owner = _parentWindow };
        this.openWindow(window, showDialog: false);
      }
    }

    /// <summary>
    /// Walks the filenames from newest to oldest and opens only the first one found on disk. The
    /// break runs even when opening fails. A failed file is moved to the recycle bin, so the next
    /// help request offers a fresh download.
    /// </summary>
    private void openLatestManual(string[] KnownFilenames)
    {
      for (int i = KnownFilenames.Length - 1; i >= 0; i--)
      {
        string path = "..\\m\\" + KnownFilenames[i];
        if (File.Exists(path))
        {
          try
          {
            Process.Start(path);
          }
          catch (Exception ex)
          {
            Telemetry.TrackException(ex);
            MessageBoxHelper.Show("There was an error opening the manual. Deleting in case it was a bad file. Press the 'open manual' button to re-download.");

            FileIoHelpers.DeleteUsingRecycleBin(path);
          }

          break;
        }
      }
    }

    /// <summary>
    /// Downloads the manual to filename under a busy indicator whose cancellation token stops both
    /// the request and the file copy. If the manual folder cannot be created because access is
    /// denied, the user picks another folder and the file is saved there. A cancelled folder picker
    /// ends the download.
    /// </summary>
    private async Task downloadManual(string url, string filename)
    {
      if (!WebHelpers.CanReachWebSite(url, false))
      {
        MessageBoxHelper.Show("You must be connected to the Internet to download the manual.", "Nope.", MessageBoxButton.OK, MessageBoxImage.Hand);
        return;
      }

      System.Net.ServicePointManager.Expect100Continue = true;
      // These settings apply to the whole process, not just this request. They enable
      // Expect100Continue and limit the protocols to TLS 1.2 and 1.3.
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

      using (BusyIndicationStatus.Start(_("Downloading manual"), true))
      {
        var cancellationToken = this.BusyIndicationStatus.CancellationToken;
        // The folder dialog is prepared up front but shown only if creating the manual folder is
        // refused. Its SelectedPath stays empty otherwise, and the later check relies on that.
        VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();
        folderBrowserDialog.Description = _("We failed to make directory to save a manual.") + Environment.NewLine + _("Please select directory you want to save it.");
        folderBrowserDialog.ShowNewFolderButton = true;
        folderBrowserDialog.UseDescriptionForTitle = true;
        try
        {
          try
          {
            Directory.CreateDirectory("../m/");
          }
          catch (UnauthorizedAccessException ex)
          { //error directory. We have to change the directory path for manual download.
            Telemetry.TrackException(ex);
            folderBrowserDialog.ShowDialog();

            if (folderBrowserDialog.SelectedPath != "")
            {
              var oldFilename = Path.GetFileName(filename);
              filename = Path.Combine(folderBrowserDialog.SelectedPath, oldFilename);
            }
            else
            {
              return;
            }
          }
          using (HttpClient client = new HttpClient())
          using (HttpResponseMessage response = await client.GetAsync(url, cancellationToken))
          {
            if (response.IsSuccessStatusCode)
            {
              using (Stream contentStream = await response.Content.ReadAsStreamAsync())
              using (Stream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                await contentStream.CopyToAsync(fileStream, 81920, cancellationToken);
              // A non-empty SelectedPath means the file was saved outside the relative manual
              // folder. openLatestManual looks only in that folder, so the manual is opened here
              // instead.
              if (folderBrowserDialog.SelectedPath != "")
              {
                try
                {
                  Process.Start(filename);
                }
                catch (Exception ex)
                {//open the manual of downloaded but fails to open.
                  Telemetry.TrackException(ex);
                  MessageBoxHelper.Show("There was an error opening the manual. Deleting in case it was a bad file. Press the 'open manual' button to re-download.");

                  FileIoHelpers.DeleteUsingRecycleBin(filename);
                }
              }
            }
            else
            {
              // A non-success status is logged with the status code, reason and URL, and the user
              // is shown the reason. File.Delete raises no error if the file was never created.
              Telemetry.Error("Failed to download manual",
                "statusCode", response.StatusCode.ToString(),
                "ReasonPhrase", response.ReasonPhrase,
                "requestUrl", url);
              MessageBoxHelper.Show(_("There was an error downloading the manual. Try going to solrora.com to download the latest manual.") + Environment.NewLine + Environment.NewLine +
                response.ReasonPhrase + Environment.NewLine + url);

              File.Delete(filename);

              return;
            }
          }
        }
        catch (OperationCanceledException)
        {
          // On cancellation the partly written file is deleted and no browser fallback is tried.
          File.Delete(filename);

          return;
        }
        catch (IOException ex)
        {
          Telemetry.TrackException(ex, true);
          // After a file error the manual is offered in the browser instead, and any partial file
          // is removed.
          backupMethodDownloadManual(url);
          File.Delete(filename);
        }
        catch (WebException ex)
        {//File may not exist in server or server may bee shut down
          // A WebException caused by cancellation is ignored quietly; any other status falls back
          // to the browser.
          if (ex.Status != WebExceptionStatus.RequestCanceled)
          {
            Telemetry.TrackException(ex, true);
            backupMethodDownloadManual(url);
            File.Delete(filename);
          }
        }
        catch (HttpRequestException ex)
        {
          Telemetry.TrackException(ex, true);
          backupMethodDownloadManual(url);
          File.Delete(filename);

          return;
        }
        catch (UnauthorizedAccessException ex)
        {
          Telemetry.TrackException(ex, true);
          // No delete follows an access error, because the file may never have been written.
          backupMethodDownloadManual(url);
        }
        catch (Exception ex)
        {
          Telemetry.TrackException(ex, true);
          backupMethodDownloadManual(url);
          File.Delete(filename);
        }
      }

      // Re-runs WPF coercion for both manual properties after the attempt, so any coerce callback
      // registered for them can recompute from the files now on disk.
      this.CoerceValue(IsManualDownloadedProperty);
      this.CoerceValue(IsLatestManualDownloadedProperty);
    }

    /// <summary>
    /// Fallback used when the download fails: it opens the manual address with the default handler,
    /// and if that also throws it shows the error message.
    /// </summary>
    private void backupMethodDownloadManual(string url)
    {
      try
      {
        Process.Start(url);
      }
      catch (Exception ex)
      {
        Telemetry.TrackException(ex);
        MessageBoxHelper.Show(_("There was an error downloading the manual. Try going to solrora.com to download the latest manual.") + Environment.NewLine + Environment.NewLine + ex.Message);
      }
    }

    private void menuItemFixFileAssociations_Click(object sender, RoutedEventArgs e)
    {
      // Re-registers the file associations and then confirms to the user.
      AssosiateFiles();
      MessageBox.Show(_parentWindow, "Relinked file associations! :)");
    }

    /// <summary>
    /// Registers the program's project extensions with the executable that has the entry assembly's
    /// file name, one folder above the running one. For example, C:\A\B\app.exe becomes
    /// C:\A\B\app.exe\..\..\app.exe, which resolves to C:\A\app.exe.
    /// </summary>
    public static void AssosiateFiles()
    {
      Telemetry.TrackFunctionUsage("Help", "RelinkFileAssociations");
      var exePath = Assembly.GetEntryAssembly().Location;
      var filename = Path.GetFileName(exePath);
      exePath = Path.GetFullPath(Path.Combine(exePath, @"..\..\", filename));

      var helperProgId = "SOLRORADesign";
      var helperDescription = "SOLRORA Design Project";

      // Both extensions share one ProgId, description and executable, so they open the same way.
      var extensions = new[] { ".pctgdp", ".t3d" };
      FileAssociations.EnsureAssociationsSet(
          extensions.Select(
            extension =>
                new FileAssociation
                {
                  Extension = extension,
                  ProgId = helperProgId,
                  FileTypeDescription = helperDescription,
                  ExecutableFilePath = exePath
                }).ToArray());
    }

    private void menuItemShowDotNetStatus_Click(object sender, RoutedEventArgs e)
    {
      // Collects OS details, the runtime version and the .NET information read from the registry
      // and the update history into one text, shown in a modal dialog that offers an email button.
      var text = new StringBuilder();

      //Common OS Information
      text.AppendLine("Current OS Information:");
      text.AppendLine(Environment.NewLine + "Machine Name: " + Environment.MachineName);
      text.AppendLine(Environment.NewLine + "Platform: " + Environment.OSVersion.Platform.ToString());
      text.AppendLine(Environment.NewLine + Environment.OSVersion);

      //Environment information
      text.AppendLine(Environment.NewLine + Environment.NewLine + ".NET Framework Environment Information:");
      text.AppendLine(Environment.NewLine + "Environment.Version " + Environment.Version);
      text.AppendLine(Environment.NewLine + CommonLib.DotNetVersion.GetVersionDescription());

      //.NET Framework 4.0 and earlier SKUs and versions (v1.0, v1.1, v2.0, v3.0, v3.5, v4.0, v4.5) 
      text.AppendLine(Environment.NewLine + Environment.NewLine + ".NET Framework Information From Registry:");
      text.AppendLine(Environment.NewLine + CommonLib.DotNetVersion.GetVersionFromRegistry());

      //.NET Framework 4.5 and later versions
      text.AppendLine(Environment.NewLine + ".NET Framework 4.5 or later Information From Registry:");
      text.AppendLine(Environment.NewLine + CommonLib.DotNetVersion.GetDotNetVersion().Description());

      //Update history
      text.AppendLine(Environment.NewLine + Environment.NewLine + "Update History");
      text.AppendLine(Environment.NewLine + CommonLib.DotNetVersion.GetUpdateHistory());

      var dlg = new CommonWindows.WindowDisplayText(text.ToString(), ".NET Info") { ShowEmailButton = true, Owner = _parentWindow };
      dlg.ShowDialog();
    }

    private void checkboxOptIntoEarlyAccess_Checked(object sender, RoutedEventArgs e)
    {
      // The setting copies the checkbox state, so it also turns off if this handler runs while
      // unchecked. Only ticking the box shows the warning and starts an online update check with
      // null arguments.
      this.GlobalSettings.HasOptedIntoEarlyAccess = (this.checkboxOptIntoEarlyAccess.IsChecked == true);
      if (this.checkboxOptIntoEarlyAccess.IsChecked == true)
      {
        MessageBox.Show(_parentWindow, "Early release code will mean that you will get features ahead of everyone else, but it is subject to bugs.\n" +
          "To change back to stable all you will need to do is untick the checkbox and wait for a stable release to come out, or re-run the installer.");
        this.onlineUpdate_Executed(null, null);
      }
    }

    private void activeMinimizedToolWindow(object sender, RoutedEventArgs e)
    {
      // Clicking a checked tool radio button while an overlay editor is in any edit mode restores
      // that editor's control window.
      if (sender is UncheckableRadioButton rb && rb.IsChecked == true && _activeOverlayEditor != null && _activeOverlayEditor.EditMode != OverlayEditMode.None)
      {
        _activeOverlayEditor.NormalizeControlWindow();
      }
    }

    private void buttonDiagnosticData_Click(object sender, RoutedEventArgs e)
    {
      // Only shows an explanation of diagnostic data; it changes no setting.
      MessageBoxHelper.Show(_("This data is used to work out how to best make product improvements, and to assist in troubleshooting."), _("Information"));
    }
  }
}
