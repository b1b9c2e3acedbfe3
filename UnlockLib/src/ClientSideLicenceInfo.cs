/*
 * Obsolete licence record that ties an unlock code to a machine ID, with an optional dealer demo
 * window. Encode and Decode are inverses: JSON, then Base64, then encryption under a fixed
 * passphrase. GetLicenceFromDisk reads a fixed file name from the given folder and passes its text
 * to Decode. IsValid needs both conditions: the stored machine ID must equal the one calculated
 * for this computer, and the code must pass the checks in UnlockCodeHelper.
 */
using CommonLib;
using CommonLib.HelperCode;
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace UnlockLib
{
  [Obsolete("Use UnlockDetailsSnapshot instead.")]
  public class ClientSideLicenceInfo
  {
    public string MachineId { get; set; }
    public string UnlockCode { get; set; }
    public DemoDetails DealerDemoDetails { get; set; }

    public bool IsValid(SolroraSoftwareNames expectedProduct)
    {
      return UnlockCodeHelper.CalculatedMachineId == MachineId && UnlockCodeHelper.IsValidCode(UnlockCode, expectedProduct);
    }

    public bool IsDealerDemo()
    {
      if (UnlockCodeHelper.CalculatedMachineId == MachineId)
      {
        if (DealerDemoDetails != null)
          return DealerDemoDetails.To != new DateTime(); // test for null
      }
      return false;
    }

    public static ClientSideLicenceInfo Decode(string encryptedContent)
    {
      try
      {
        // Null or whitespace input skips decryption and falls through to the null return. Any
        // failure in decryption, Base64 or JSON is logged and also yields null.
        if (!string.IsNullOrWhiteSpace(encryptedContent))
          return Newtonsoft.Json.JsonConvert.DeserializeObject<ClientSideLicenceInfo>(Base64.Decode(CryptoHelpers.StringDecrypt(encryptedContent, "YOUR_LICENCE_PASSPHRASE")));
      }
      catch (Exception e)
      {
        Telemetry.TrackException(e);
        Telemetry.Error("Failed to decrypt:" + encryptedContent);
      }
      return null;
    }

    public string Encode()
    {
      return CryptoHelpers.EncryptString(Base64.Encode(Newtonsoft.Json.JsonConvert.SerializeObject(this)), "YOUR_LICENCE_PASSPHRASE");
    }

    /// <summary>
    /// Get us the licemce file from the given path, else it gets a 
    /// new license which will identify as a demo
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static ClientSideLicenceInfo GetLicenceFromDisk(string path)
    {
      if (string.IsNullOrWhiteSpace(path))
        throw new ArgumentException("'path' cannot be null or whitespace.", "path");

      string filename = "t3cidsv";

      // A blank instance is returned when the file is missing, so IsValid and IsDealerDemo then
      // see a null MachineId.
      ClientSideLicenceInfo csi = new ClientSideLicenceInfo();

      var fullPath = System.IO.Path.Combine(path, filename);
      if (System.IO.File.Exists(fullPath))
      {
        // Decode can return null, so an existing but unreadable file gives the caller null, not a
        // blank instance.
        csi = Decode(System.IO.File.ReadAllText(fullPath));
      }
      else
      {
        Telemetry.TrackTrace("GetLicenceFromDisk : " + fullPath, Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information);
      }

      return csi;
    }

  }
}
