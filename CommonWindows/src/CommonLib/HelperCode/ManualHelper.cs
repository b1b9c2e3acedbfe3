/*
 * Opens a locally stored manual, downloading it first when needed. openManual checks which of
 * knownFilenames exist under ../m/, treating the last entry as the newest, and either asks the
 * user through MessageBoxHelper before awaiting downloadManual or goes straight to
 * openLatestManual, which launches the newest file found. downloadManual streams the URL into a
 * file under a BusyStatus scope whose token cancels it, and on most failures falls back to
 * backupMethodDownloadManual. openManualComplete is called at the end of each branch of
 * openManual, after any download has been awaited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CommonLib.HelperCode.IO;
using NGettext.Wpf;
using Ookii.Dialogs.Wpf;
using static NGettext.Wpf.Translation;

namespace CommonLib.HelperCode;

public static class ManualHelper
{
    /// <summary>
    ///     Opens the manual following these rules:
    ///     1) If we don't have any manuals, download and launch it.
    ///     2) If we have the manual that applies to the installedversion or newer, open that one.
    ///     3) If we have an older version, download the latest version. (Confirm with user first.)
    /// </summary>
    public static void openManual(string fileSize, string url, string[] knownFilenames, string fileType,
                                 string downloadWebSite,
                                 BusyStatus busy, Action openManualComplete)
    {
        // knownFilenames must hold at least one name, ordered oldest to newest: Last() throws on
        // an empty array, and the last entry is the one that gets downloaded.
        string latestVersion = knownFilenames.Last();

        void openLatestManualFile()
        {
            openLatestManual(knownFilenames);
            openManualComplete();
        }

        // find which files we already have.
        if (!knownFilenames.Any(k =>
                File.Exists($"../m/{k}")))
                // if we don't have any version, download the latest file. 
        {
            // No listed file exists, so the newest is offered for download; on No nothing opens,
            // but openManualComplete still runs.
            MessageBoxHelper.Show($"{_("We need to download the {0} ({1}). Would you like to proceed?", fileType, fileSize)}{Environment.NewLine}{_("(You can also download it on {0})", downloadWebSite)}"
                , _("It's available for download"),
                MessageBoxButton.YesNo,
                async result =>
                {
                    if (result == MessageBoxResult.Yes)
                    {
                        // Awaiting the download before opening lets openLatestManual find the new
                        // file in ../m/; a file saved to a folder picked inside downloadManual is
                        // opened there instead.
                        await downloadManual(url, "../m/" + latestVersion, fileType,
                            downloadWebSite, busy);
                        openLatestManual(knownFilenames);
                    }

                    openManualComplete();
                });
            return;
        }

        // An older file exists but not the newest: if the user declines or the download fails, the
        // newest older file opens.
        if (!File.Exists($"../m/{latestVersion}"))
        {
            MessageBoxHelper.Show(
                $"{_("There's a newer edition of the {0} that better applies to the installed program. Would you like to download it? ({1}) If not, we'll just use the older {0} that's already downloaded.", fileType, fileSize)}"
                , _("Manual available for download"),
                MessageBoxButton.YesNo,
                async result =>
                {
                    if (result == MessageBoxResult.Yes)
                        await downloadManual(url, "../m/" + latestVersion, fileType, downloadWebSite,
                            busy);
                    openLatestManual(knownFilenames);
                    openManualComplete();
                });
            return;
        }

        openLatestManualFile();
    }

    /// <summary>
    /// Walks knownFilenames from the end, so with [v1, v2, v3] where only v1 and v2 exist it tries
    /// v2.
    /// </summary>
    private static void openLatestManual(string[] knownFilenames)
    {
        //Open the most recent one that exists. Don't want to open all of them.
        for (int i = knownFilenames.Length - 1; i >= 0; i--)
        {
            var localFile = "..\\m\\" + knownFilenames[i];
            if (File.Exists(localFile))
            {
                try
                {
                    Process.Start(localFile);
                }
                catch (Exception exception)
                {
                    //file was open with wordpad or something, delete the file. 
                    Telemetry.TrackException(exception, false);
                    // Moving the file to the recycle bin makes the next openManual call see it as
                    // missing and offer the download again.
                    MessageBoxHelper.Show(
                        "There was an error opening the file. Deleting in case it was a bad file. Press the button to re-download.");
                    FileIoHelpers.DeleteUsingRecycleBin(localFile);
                }

                // Stops after the first existing file whether it opened or was deleted, so a
                // failed newest file does not fall back to an older one.
                break;
            }
        }
    }

    /// <summary>
    /// Downloads url to filename, normally under ../m/, and never throws: cancellation, a
    /// non-success status and exceptions all end in a return, with the file deleted except after
    /// UnauthorizedAccessException or a canceled WebException.
    /// </summary>
    public static async Task downloadManual(string url, string filename, string fileType, string downloadWebSite,
                                            BusyStatus busy)
    {
        // These ServicePointManager settings are static, so they stay in effect for the whole
        // process after this call.
        ServicePointManager.Expect100Continue = true;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 |
                                               SecurityProtocolType.Tls12;

        // busyScope is disposed on every return path, including the catch blocks; its token
        // cancels both the request and the copy.
        using var busyScope = busy.Start(_("Downloading file"), true);
        var cancellationToken = busy.CancellationToken;

        // Shown only if ../m/ cannot be created; SelectedPath is later compared with an empty
        // string to tell whether a folder was picked.
        VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog
        {
            Description = $"{_("We failed to make directory to save a {0}.", fileType)}{Environment.NewLine}{_("Please select directory you want to save it.")}",
            ShowNewFolderButton = true,
            UseDescriptionForTitle = true
        };
        try
        {
            try
            {
                Directory.CreateDirectory("../m/");
            }
            catch (UnauthorizedAccessException exception)
            {
                Telemetry.TrackException(exception, true);
                folderBrowserDialog.ShowDialog();
                // An empty SelectedPath means no folder was chosen, and the method returns before
                // any request is made.
                if (folderBrowserDialog.SelectedPath != "")
                {
                    // Keeps only the file name: with filename "../m/manual.pdf" and folder
                    // D:\Docs, the target becomes D:\Docs\manual.pdf.
                    var newfilename = Path.GetFileName(filename);
                    filename = Path.Combine(folderBrowserDialog.SelectedPath, newfilename);
                }
                else
                    return;
            }

            using HttpClient client = new HttpClient();
 
                // HttpClient's own timeout also surfaces as an OperationCanceledException and is
                // handled like a user cancel.
                using var response = await client.GetAsync(url, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (Stream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                    {
                        // 81,920-byte buffer; a cancel mid-copy leaves a partial file, which the
                        // cancel handler deletes.
                        await contentStream.CopyToAsync(stream, 1024*80, cancellationToken); // 1024*80
                    }

                    // A picked folder lies outside ../m/, where openLatestManual looks, so the
                    // file is opened here; in the default case the caller opens it.
                    if (folderBrowserDialog.SelectedPath != "")
                    {
                        try
                        {
                            Process.Start(filename);
                            return;
                        }
                        catch (Exception exception)
                        {
                            Telemetry.TrackException(exception, false);
                            MessageBoxHelper.Show(string.Format("There was an error opening the {0}. Deleting in case it was a bad file. Press the button to re-download.", fileType));
                            FileIoHelpers.DeleteUsingRecycleBin(filename);
                            return;
                        }
                    }
                }
                else
                {
                    Telemetry.Error("Failed to download manual", "statusCode", response.StatusCode.ToString(),
                        "ReasonPhrase", response.ReasonPhrase, "requestUrl", url);
                    MessageBoxHelper.Show(
                        $"{_("There was an error downloading the {0}. Try going to {1} to download the latest {0}.", fileType, downloadWebSite)}{Environment.NewLine}{Environment.NewLine}{response.ReasonPhrase}{Environment.NewLine}{url}");
                    File.Delete(filename);
                    return;
                }
        }
        catch (OperationCanceledException) // user canceled it.
        {
            File.Delete(filename);
            return;
        }
        catch (IOException e)
        {
            Telemetry.TrackException(e, true);
            backupMethodDownloadManual(url, fileType, downloadWebSite);
            File.Delete(filename);
            return;
        }
        catch (WebException e)
        {
            // A canceled request is treated like a user cancel: no fallback runs and the file is
            // left in place.
            if (e.Status != WebExceptionStatus.RequestCanceled)
            {
                Telemetry.TrackException(e, true);
                backupMethodDownloadManual(url, fileType, downloadWebSite);
                File.Delete(filename);
            }

            return;
        }
        catch (HttpRequestException e)
        {
            Telemetry.TrackException(e, true);
            backupMethodDownloadManual(url, fileType, downloadWebSite);
            File.Delete(filename);
            return;
        }
        catch (UnauthorizedAccessException e)
        {
            Telemetry.TrackException(e, true);
            backupMethodDownloadManual(url, fileType, downloadWebSite);
            return;
        }
        catch (Exception e)
        {
            Telemetry.TrackException(e, true);
            backupMethodDownloadManual(url, fileType, downloadWebSite);
            File.Delete(filename);
            return;
        }
    }

    /// <summary>
    /// Last resort: passes the URL to Process.Start, and if that throws too, tells the user which
    /// site to download the manual from.
    /// </summary>
    private static void backupMethodDownloadManual(string url, string fileType, string downloadWebSite)
    {
        //try backup method.
        try
        {
            Process.Start(url);
        }
        catch (Exception e)
        {
            Telemetry.TrackException(e, false);
            MessageBoxHelper.Show(
                $"{_("There was an error downloading the {0}. Try going to {1} to download the latest {0}.", fileType, downloadWebSite)}{Environment.NewLine}{Environment.NewLine}{e.Message}");
        }
    }
}
