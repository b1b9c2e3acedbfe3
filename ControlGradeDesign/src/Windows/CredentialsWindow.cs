/*
 * Runs the licence-unlock flow: a WPF dialog binds to an UnlockDetailsSnapshot read from disk, and
 * static helpers activate, check, save and migrate that snapshot. On OK, the entered details go to
 * UnlockUsingUnlockCode on a background task. That method may deactivate a previously stored code,
 * checks the code's format, activates it against the licence API and saves the outcome encrypted
 * with the machine id. loadCredentialsFromDisk reads the current encrypted JSON file and falls
 * back to migrating older formats whenever that read fails. The static ForcePreview flag is shared
 * by the dialog and the static checks, so after Cancel every validity check reports no licence
 * until a later unlock succeeds.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using UnlockLib;

namespace ControlGradeDesign.Windows
{
   public partial class CredentialsWindow
   {
      /// <summary>
      /// Cancel sets this and a successful unlock clears it. While it is true, CredentialsAreValid
      /// and ShowDialogIfRequired return false without reading the disk.
      /// </summary>
      public static bool ForcePreview = false;

      public CredentialsWindow()
      {
         this.InitializeComponent();

         this.Loaded += credentialsWindow_Loaded;
         this.Closing += this.credentialsWindow_Closing;
      }

      public static readonly DependencyProperty CredentialsProperty = DependencyProperty.Register(nameof(Credentials), typeof(CommonLib.HelperCode.UnlockDetailsSnapshot), typeof(CredentialsWindow));
      public CommonLib.HelperCode.UnlockDetailsSnapshot Credentials
      {
         get => (CommonLib.HelperCode.UnlockDetailsSnapshot)this.GetValue(CredentialsProperty);
         set => this.SetValue(CredentialsProperty, value);
      }

      private void credentialsWindow_Loaded(
         object sender,
         RoutedEventArgs e)
      {
         // Replaces the bound snapshot with the stored one, or with a migrated or empty one when
         // no current file could be read, so the form opens prefilled.
         this.Credentials = loadCredentialsFromDisk();
      }


      private void credentialsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
      {
         // Unhooks Loaded so that a later Loaded event on this instance cannot reload and
         // overwrite the edited details.
         this.Loaded -= this.credentialsWindow_Loaded;

         // Closing without a valid stored licence, which includes every close after Cancel set
         // ForcePreview, asks the user to confirm preview mode. Answering Cancel to that prompt
         // keeps the window open.
         if (!CredentialsAreValid(out var _) &&
            MessageBox.Show("You are entering preview mode. You can preview data and try out the features of the program, however you cannot save or export your work. Proceed?",
            "Preview Mode", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK)
         {
            e.Cancel = true;
         }
      }

      private async void buttonOk_Click(object sender, RoutedEventArgs e)
      {
         var credentials = Credentials;
         // All three required fields must be non-blank before any network call is made. Otherwise
         // the form shows a message and stays open.
         if (String.IsNullOrWhiteSpace(credentials.Name) ||
            String.IsNullOrWhiteSpace(credentials.Email) ||
            String.IsNullOrWhiteSpace(credentials.UnlockCode))
         {
            this.errorMessage.Text = "Please fill in all required fields (*)";
            return;
         }

         this.busyIndicator.IsBusy = true;
         this.errorMessage.Text = string.Empty;
         // The unlock runs off the UI thread, so every change to a control inside this lambda goes
         // back through DispatcherHelper.RunOnUI.
         Task.Run(async () =>
         {
            try
            {
               var result = await UnlockUsingUnlockCode(credentials, true);

               DispatcherHelper.RunOnUI(() =>
               {
                  // A non-null result is an error message from UnlockUsingUnlockCode. Null means
                  // success, which clears ForcePreview and closes the window.
                  if (result != null)
                  {
                     MessageBoxHelper.Show(result);
                     errorMessage.Text = "Error validating licence";
                  }
                  else
                  {
                     ForcePreview = false;
                     this.CredWindow.Close();
                  }
               });
            }
            catch (Exception ex) when (ex is System.Net.WebException || ex is System.Net.Http.HttpRequestException)
            {
               // Network failures go to the connection diagnostic instead of the generic error
               // box. Both catch paths leave the window open.
               WebHelpers.DiagnoseAndReportBadConnection(ex.Message);
               Telemetry.TrackException(ex, true);
            }
            catch (Exception ex)
            {
               Telemetry.TrackException(ex);
               MessageBoxHelper.Show(ex.Message + System.Environment.NewLine + System.Environment.NewLine +
                  "NOTE: You may want to enter the program in preview mode and perform a software update. " +
                  "This *might* solve the problem.", "Error authenticating.", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
               // Runs on success, error and exception alike, so the busy indicator never stays on.
               DispatcherHelper.RunOnUI(() => busyIndicator.IsBusy = false);
            }
         });
      }

      /// <summary>
      /// Returns null on success and an error message otherwise. The steps run in order: release a
      /// different stored code, trim and check the new code, activate it for a domain, then save
      /// the outcome. When errorOnNoInternet is true, a server error during activation also returns
      /// null, and nothing is saved in that case.
      /// </summary>
      public static async Task<string> UnlockUsingUnlockCode(CommonLib.HelperCode.UnlockDetailsSnapshot credentials, bool errorOnNoInternet)
      {
         // if we are replacing an existing licence mark it as unused
         var existing = loadCredentialsFromDisk();
         // Deactivation happens only when the stored licence has a domain and a non-empty code
         // that differs from the new one. Re-entering the same code skips this step.
         if (existing?.Domain != null && !string.IsNullOrEmpty(existing.UnlockCode) &&
             existing.UnlockCode != credentials.UnlockCode)
         {
            // Update the existing licence to be inactive
            var apiResponseDeactivate = await WordpressLicenceAPI.DeactivateAsync(existing.UnlockCode, existing.Domain);
            // Only a server-side failure aborts the change. Any other unsuccessful deactivation
            // falls through, and activation goes ahead.
            if (!apiResponseDeactivate.IsSuccess && apiResponseDeactivate.IsServerError)
            {
               return
                  $"When changing the unlock code there was an error marking the existing unlock code as unused. No change has been made, please try again later. Error message: {apiResponseDeactivate.Message}";
            }
         }

         // The code is trimmed before it is checked and activated, and the trimmed code is what
         // gets saved.
         credentials.UnlockCode = credentials.UnlockCode.Trim();
         string errormessage = UnlockCodeHelper.ValidateCode(credentials.UnlockCode, SolroraSoftwareNames.SOLRORADesign1);
         if (!string.IsNullOrWhiteSpace(errormessage))
         {
            return errormessage;
         }

         // Reuses the stored domain when there is one, so a repeat activation sends the same
         // domain; otherwise a new one is generated.
         var domain = credentials.Domain ?? credentials.GenerateDomain();
         var apiResponse = await WordpressLicenceAPI.ActivateAsync(credentials.UnlockCode, domain);
         if (apiResponse.IsSuccess)
         {
            // The domain is recorded only after activation succeeds.
            credentials.Domain = domain;
            saveCredentialsToDisk(credentials);
            return null;
         }

         if (apiResponse.IsServerError)
         {
            return errorOnNoInternet ? null : apiResponse.Message;
         }

         // A rejected code clears the domain before saving. CheckUnlockCode will then try a full
         // activation again instead of a status check.
         credentials.Domain = null;
         saveCredentialsToDisk(credentials);
         return "Sorry, that license code is either incorrect or currently in use by another PC. if you think this is wrong you can deactivate any existing install online (solrora.example)." +
            "\nMessage: " + apiResponse.Message;
      }

      private void buttonCancel_Click(object sender, RoutedEventArgs e)
      {
         // Cancel forces preview mode, and the Closing handler still asks the user to confirm it.
         ForcePreview = true;
         Close();
      }

      /// <summary>
      /// Shape of the older licence files. Migration copies out only UnlockCode, and
      /// saveCredentialsToDisk still writes this shape to the version 1 file for active licences.
      /// </summary>
      [Obsolete("Only used to deserialise old licences")]
      [Serializable]
      public class UserSettings
      {
         /// <summary>
         /// Skipped when cred.xml is read with XmlSerializer.
         /// </summary>
         [XmlIgnore]
         public bool Remember { get; set; }
         public string User { get; set; } = string.Empty;
         public string Pass { get; set; } = string.Empty;
         public string UnlockCode { get; set; } = string.Empty;
      }

      /// <summary>
      /// The current licence file. UNLOCKFILELOCATIONOLD is the version 1 file, which is kept in
      /// step as a copy of the unlock code.
      /// </summary>
      private static readonly string UNLOCKFILELOCATION = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "wpCred");
      private static readonly string UNLOCKFILELOCATIONOLD = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "cred");

      /// <summary>
      /// Never returns null. A readable current file is returned as it is. If the file is missing,
      /// decrypts to null or throws, the older formats are tried instead, and a thrown error also
      /// shows a message box. Every credential read goes through here, so each failed read can
      /// repeat the migration and its prompts.
      /// </summary>
      public static CommonLib.HelperCode.UnlockDetailsSnapshot loadCredentialsFromDisk()
      {
         var credentials = new CommonLib.HelperCode.UnlockDetailsSnapshot();
         bool loaded = false;
         if (File.Exists(UNLOCKFILELOCATION))
         {
            try
            {
               // Decryption is keyed on UnlockCodeHelper.CalculatedMachineId, the same key
               // saveCredentialsToDisk uses for encryption.
               var jsonCredentials = CryptoHelpers.StringDecrypt(File.ReadAllText(UNLOCKFILELOCATION), UnlockCodeHelper.CalculatedMachineId);
               if (jsonCredentials != null)
               {
                  // JSON whose content is the literal null deserialises to null. An empty snapshot
                  // is put in its place, and it still counts as loaded.
                  credentials = JsonConvert.DeserializeObject<CommonLib.HelperCode.UnlockDetailsSnapshot>(jsonCredentials) ??
                     new CommonLib.HelperCode.UnlockDetailsSnapshot();
                  loaded = true;
               }
            }
            catch (Exception ex)
            {
               Telemetry.TrackException(ex, true);
               MessageBox.Show("Error reading credentials. You can restart SOLRORA Design to try again and avoid having to re-authenticate. \nError message:" + ex.Message);
            }
         }

         if (!loaded)
         {
            return tryMigrateOldLicencefile();
         }
         return credentials;
      }

      /// <summary>
      /// Builds a snapshot from the older files in turn. Version 1 supplies the unlock code,
      /// version 2 is read only if version 1 was not, and version 3 adds contact details on top of
      /// whatever came before. Read errors are reported and skipped, and the returned snapshot
      /// always gets a freshly generated domain.
      /// </summary>
      private static CommonLib.HelperCode.UnlockDetailsSnapshot tryMigrateOldLicencefile()
      {
         //// try migrating data from an old location
         void showLicenceFileErrorMessage(String detail)
         {
            MessageBox.Show("Error reading credentials. You can restart SOLRORA Design to try again and avoid having to re-authenticate." +
                            Environment.NewLine + "Error message: " + detail);
         }

         var credentials = new CommonLib.HelperCode.UnlockDetailsSnapshot();
         bool loaded = false;

         // Licence format versions
         // 0 - unsupported 
         // 1 - cred - unlock code
         // 2 - wpCred - unlock code (encrypted, now json)
         // 3 - inv - contact details (no longer needed)
         // Migration steps
         // == version 1
         var versionOnefile = UNLOCKFILELOCATIONOLD;
         if (File.Exists(versionOnefile))
         {
            try
            {
               string decrypted = CryptoHelpers.StringDecrypt(File.ReadAllText(versionOnefile), UnlockCodeHelper.CalculatedMachineId);
               if (decrypted != null)
               {
                  UserSettings us = JsonConvert.DeserializeObject<UserSettings>(decrypted) ?? new UserSettings();
                  credentials = new CommonLib.HelperCode.UnlockDetailsSnapshot { UnlockCode = us.UnlockCode };
                  loaded = true;
               }
            }
            catch (Exception ex)
            {
               Telemetry.TrackException(ex, true);
               showLicenceFileErrorMessage(ex.Message);
            }
         }

         var versionTwoFile = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "cred.xml");
         // Version 2 is consulted only when version 1 gave nothing. Afterwards the snapshot is
         // saved in the current format and the XML file is deleted, so later loads never reach
         // this branch.
         if (!loaded && File.Exists(versionTwoFile))
         {
            XmlSerializer deserializer = new XmlSerializer(typeof(UserSettings));
            try
            {
               using (StreamReader reader = new StreamReader(versionTwoFile))
               {
                  UserSettings us = deserializer.Deserialize(reader) as UserSettings ?? new UserSettings();
                  credentials = new CommonLib.HelperCode.UnlockDetailsSnapshot { UnlockCode = us.UnlockCode };
               }
            }
            catch (Exception ex)
            {
               Telemetry.TrackException(ex);
               showLicenceFileErrorMessage(ex.Message);
            }

            saveCredentialsToDisk(credentials);
            File.Delete(versionTwoFile);
         }

         // == version 3
         var version3File = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "inv");
         if (File.Exists(version3File))
         {
            // The file is only read here and is left in place, so this step runs again on every
            // migration.
            using (FileStream fs = new FileStream(version3File, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
               try
               {
                  byte[] FileBytes = new BinaryReader(fs).ReadBytes((int)fs.Length);
                  // The content is used only when its embedded hash checks out. Otherwise the file
                  // is ignored without a message.
                  if (CryptoHelpers.IsHashCorrect(FileBytes))
                  {
                     byte[] decrypted = CryptoHelpers.RemoveHash(FileBytes);
                     string json = new ASCIIEncoding().GetString(decrypted);
                     InvoiceRecord ir = JsonConvert.DeserializeObject<InvoiceRecord>(json);

                     // Contact fields are copied onto the snapshot next to any unlock code from
                     // the earlier steps, and the result is then saved in the current format.
                     credentials.Name = ir.CustomerDetails.Name;
                     credentials.AddressLine1 = ir.CustomerDetails.Address1;
                     credentials.AddressLine2 = ir.CustomerDetails.Address2;
                     credentials.AddressCity = ir.CustomerDetails.City;
                     credentials.AddressZip = ir.CustomerDetails.Zip;
                     credentials.AddressState = ir.CustomerDetails.State;
                     saveCredentialsToDisk(credentials);
                  }
               }
               catch (Exception ex)
               {
                  Telemetry.TrackException(ex);
                  showLicenceFileErrorMessage(ex.Message);
               }
            }
         }

         // Create a system wide domain
         credentials.Domain = credentials.GenerateDomain();

         return credentials;
      }

      /// <summary>
      /// Writes the snapshot as encrypted JSON to the current file. It then mirrors the unlock code
      /// into the version 1 file when the licence is active, or deletes that file when it is not. A
      /// failure shows a message box and is not thrown, so callers cannot tell whether the save
      /// worked.
      /// </summary>
      public static void saveCredentialsToDisk(CommonLib.HelperCode.UnlockDetailsSnapshot credentials)
      {
         try
         {
            var jsonCreds = CryptoHelpers.EncryptString(JsonConvert.SerializeObject(credentials), UnlockCodeHelper.CalculatedMachineId);
            File.WriteAllText(UNLOCKFILELOCATION, jsonCreds);
            if (!credentials.IsActive(SolroraSoftwareNames.SOLRORADesign1))
            {
               File.Delete(UNLOCKFILELOCATIONOLD);
            }
            else
            {
               var credOld = new UserSettings() { UnlockCode = credentials.UnlockCode };
               jsonCreds = CryptoHelpers.EncryptString(JsonConvert.SerializeObject(credOld), UnlockCodeHelper.CalculatedMachineId);
               File.WriteAllText(UNLOCKFILELOCATIONOLD, jsonCreds);
            }
         }
         catch (Exception ex)
         {
            Telemetry.TrackException(ex, true);
            MessageBoxHelper.Show("Error saving credentials:  " + ex.Message);
         }
      }

      /// <summary>
      /// The out value is assigned before the ForcePreview check, so every return path sets it.
      /// </summary>
      public static bool CredentialsAreValid(out DateTime product)
      {
         // we don't have a "product end date" in V1 so say 1 year later
         product = DateTime.UtcNow.AddYears(1);
         if (ForcePreview)
         {
            return false;
         }

         // The licence is reloaded from disk on every call, so a save made elsewhere, for example
         // by the dialog, is seen at once.
         var credentials = loadCredentialsFromDisk();
         var resultOk = credentials.IsActive(SolroraSoftwareNames.SOLRORADesign1);
         if (!resultOk)
         {
            return false;
         }

         // we now know who you are..so tell telemetry
         Telemetry.SetUserInfo(UnlockCodeHelper.CalculatedMachineId,
            credentials.Name, credentials.Email, credentials.IsDealerDemo);

         return true;
      }

      /// <summary>
      /// Returns null when the stored licence is acceptable and a message otherwise. A code that
      /// fails the format check stops at once. A snapshot without a domain goes through a full
      /// activation with errorOnNoInternet false, so server errors come back as messages. A
      /// snapshot with a domain gets a status check instead.
      /// </summary>
      public static async Task<string> CheckUnlockCode()
      {
         var Credentials = CredentialsWindow.loadCredentialsFromDisk();
         if (!UnlockCodeHelper.IsValidCode(Credentials.UnlockCode, Telemetry.ApplicationName))
         {
            return "There was an error with your license, invalid codes";
         }
         if (String.IsNullOrEmpty(Credentials.Domain))
         {
            return await CredentialsWindow.UnlockUsingUnlockCode(Credentials, false); ;
         }
         else
         {
            var apiResponse = await WordpressLicenceAPI.StatusCheckAsync(Credentials);
            // Only a definite rejection clears the domain and saves, so the next check
            // reactivates. A server error falls through to null, and the licence keeps working.
            if (!apiResponse.IsServerError && !apiResponse.IsSuccess)// if server error - improve performance and let unlocked user pass (in future IsServerError can be the indicator to ask for revalidation))
            {
               Credentials.Domain = null;
               CredentialsWindow.saveCredentialsToDisk(Credentials);
               // The codes e112 and e204 both map to the in-use message. Any other code shows the
               // server text with "Domain" replaced, so "Domain already active" becomes "PC
               // already active".
               return apiResponse.StatusCode switch
               {
                  // some common codes
                  "e112" => "Your licence is in use by another computer (it might have been transfered)",
                  "e204" => "Your licence is in use by another computer (it might have been transfered)",
                  _ => $"There was an error with your license. Message: {apiResponse.Message.Replace("Domain", "PC")}",
               };
            }
         }
         return null;
      }

      /// <summary>
      /// Returns false at once in preview mode. Otherwise, if the stored licence is not valid, it
      /// shows this window modally and then checks the disk again, because the dialog saves its
      /// result there and does not return it.
      /// </summary>
      internal bool ShowDialogIfRequired()
      {
         if (ForcePreview)
         {
            return false;
         }
         var valid = CredentialsAreValid(out _);
         if (!valid)
         {
            // After Cancel, ForcePreview is true, so the recheck below returns false.
            ShowDialog();
            valid = CredentialsAreValid(out _);
         }
         return valid;
      }

      private void visitSOLRORAWeb(object sender, MouseButtonEventArgs e)
      {
         System.Diagnostics.Process.Start("http://users.solrora.example");
      }
   }
}
