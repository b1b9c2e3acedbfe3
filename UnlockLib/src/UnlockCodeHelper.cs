/*
 * Creates and checks eight-character unlock codes made of three parts: the product's enum value as
 * a character, six random characters from a restricted alphabet, and a checksum character from the
 * same alphabet. GenerateCode retries until InvoiceRecord reports the body unused. ValidateCode
 * returns a reason string or null, and IsValidCode turns that into a bool. The calculated machine
 * ID is cached on first use.
 */
using CommonLib.HelperCode;
using System;
using System.Linq;
using System.Security.Cryptography;
using UnlockLib.HelperCode;

namespace UnlockLib
{
  /// <summary>
  /// Generate unlock code for a given product and a machine ID.
  /// </summary>
  public static class UnlockCodeHelper
  {
    /// <summary>
    /// 33 characters with l, 0 and 1 left out; random characters and checksums are both drawn from
    /// here.
    /// </summary>
    internal const string AllowableUnlockCharacters = "abcdefghijkmnopqrstuvwxyz23456789";

    public static string GenerateCode(SolroraSoftwareNames software)
    {
      var response = ((char)software).ToString() + randomString(6);
      var retVal = response + CheckSum(response);

      // Retries with a fresh random body whenever that body is already on record.
      if (InvoiceRecord.FindState(response) != UnlockState.NotFound)
        return GenerateCode(software);

      return retVal;
    }

    public static SolroraSoftwareNames? GetProduct(string unlockCode)
    {
      if (unlockCode == null || !unlockCode.Any())
        return null;

      return (SolroraSoftwareNames)unlockCode[0];
    }

    public static bool IsValidCode(string unlockCode, SolroraSoftwareNames expectedProduct)
    {
      return ValidateCode(unlockCode, expectedProduct) == null;
    }

    public static string ValidateCode(string unlockCode, SolroraSoftwareNames expectedProduct)
    {
      if (string.IsNullOrEmpty(unlockCode))
        return "Empty";

      // The first character is the product code and is not held to the alphabet.
      if (unlockCode.Skip(1).Any(c => !AllowableUnlockCharacters.Contains(c)))
        return "Invalid letter(s) (" + new string(unlockCode.Where(c => !AllowableUnlockCharacters.Contains(c)).ToArray()) + ")";

      if (unlockCode.Length < 8)
        return "Unlock code too short";

      if (unlockCode.Length > 8)
        return "Unlock code too long";

      if (!unlockCode.StartsWith(((char)expectedProduct).ToString()))
        return "Invalid code (wrong product)";

      // The checksum covers the first seven characters, product character included, and must equal
      // the eighth.
      if (CheckSum(unlockCode.Substring(0, 7)) != unlockCode.Last())
        return "Invalid code (Typo?)";

      return null;
    }

    internal static char CheckSum(string v)
    {
      // Sums the UTF-16 code values, then takes that sum modulo 33. For "ab": 97 + 98 = 195, and
      // 195 % 33 = 30, which picks '7'.
      int sum = v.ToCharArray().Sum(c => c);
      return AllowableUnlockCharacters[sum % AllowableUnlockCharacters.Length];
    }

    internal static string AppendChecksum(string v)
    {
      return v + CheckSum(v);
    }

    private static string randomString(int len)
    {
      var result = "";
      using (var random = RandomNumberGenerator.Create())
      {
        var buffer = new byte[4];
        for (int i = 0; i < len; i++)
        {
          random.GetBytes(buffer);
          // A random 32-bit value modulo 33 gives the index, so every character comes from the
          // allowed set.
          var j = (int)(BitConverter.ToUInt32(buffer, 0) % (uint)AllowableUnlockCharacters.Length);
          result += AllowableUnlockCharacters[j].ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
      }
      return result;
    }

    private static string _systemId_;
    /// <summary>
    /// Computed on first read and reused after that; there is no lock, so concurrent first reads
    /// may each compute it.
    /// </summary>
    public static string CalculatedMachineId => _systemId_ ?? (_systemId_ = SystemProfile.StableValue());

    public static string ClaimedByComputerName => Environment.UserName + " on " + Environment.MachineName + " date=" + DateTime.Now.ToShortDateString();
  }
}
