/*
 * Holds the customer, address, dealer and demo-window details that go with an unlock code. Every
 * setter raises change notifications through setValue so the object can back a form. The demo
 * window is stored as separate year, month and day integers for serialisation, and DemoFrom and
 * DemoTo are JsonIgnore views built from them. Encode and Decode pass the whole object through
 * JSON, Base64 and encryption keyed by the calculated machine ID, so decoding needs the same ID.
 * IsActive accepts either a demo window that covers now, or a matching product code together with
 * a Domain, which GenerateDomain builds from the contact details plus the machine ID.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;
using UnlockLib;

namespace CommonLib.HelperCode
{
  /// <summary>
  /// Minimal data needed to Generate/Check an unlock code.
  /// </summary>
  public sealed class UnlockDetailsSnapshot : NotifyPropertyChanged
  {
    /// <summary>
    /// Caps the length of GenerateDomain's result; the machine ID suffix is always kept and the
    /// name part is cut to fit.
    /// </summary>
    static readonly short MAXDOMAINLENGTH = 256;
    private const int DEMO_DAYS = 2;

    private string _name = string.Empty;
    private string _phone = string.Empty;
    private string _email = string.Empty;
    private string _company = string.Empty;

    private string _unlockCode = string.Empty;
    private string _domain;

    private string _addressLine1;
    private string _addressLine2;
    private string _town;
    private string _state;
    private string _zip;
    private string _country;

    private string _dealerGroup;
    private string _dealerContactName;

    private bool _isDemo;

    /// <summary>
    /// The demo window defaults to today through DEMO_DAYS ahead, read from the clock when the
    /// instance is constructed.
    /// </summary>
    private int _demoFromYear = DateTime.Now.Year;
    private int _demoFromMonth = DateTime.Now.Month;
    private int _demoFromDay = DateTime.Now.Day;

    private int _demoToYear = DateTime.Now.AddDays(DEMO_DAYS).Year;
    private int _demoToMonth = DateTime.Now.AddDays(DEMO_DAYS).Month;
    private int _demoToDay = DateTime.Now.AddDays(DEMO_DAYS).Day;
    private string _demoDescription = string.Empty;

    [Required]
    public string Name { get => _name; set => setValue(ref _name, value); }
    [Required]
    public string Email { get => _email; set => setValue(ref _email, value); }
    public string Phone { get => _phone; set => setValue(ref _phone, value); }
    [Required]
    public string CompanyName { get => _company; set => setValue(ref _company, value); }

    public string AddressLine1 { get => _addressLine1; set => setValue(ref _addressLine1, value); }
    public string AddressLine2 { get => _addressLine2; set => setValue(ref _addressLine2, value); }
    public string AddressCity { get => _town; set => setValue(ref _town, value); }
    public string AddressState { get => _state; set => setValue(ref _state, value); }
    public string AddressZip { get => _zip; set => setValue(ref _zip, value); }
    public string AddressCountry { get => _country; set => setValue(ref _country, value); }

    public string DealerGroup { get => _dealerGroup; set => setValue(ref _dealerGroup, value); }
    public string DealerContactName { get => _dealerContactName; set => setValue(ref _dealerContactName, value); }

    public bool IsDealerDemo
    {
      // Both ends are exclusive against the current time, and DemoFrom is midnight of its day.
      // With two days, a demo from the 10th is live from just after midnight on the 10th until
      // midnight at the start of the 12th.
      get => IsDemo && DemoFrom < DateTime.Now && DemoTo > DateTime.Now;

      // Writes the same _isDemo flag as IsDemo and notifies both names; only the getter adds the
      // date check.
      set => setValue(ref _isDemo, value, nameof(IsDealerDemo), nameof(IsDemo));
    }

    public bool IsDemo { get => _isDemo; set => setValue(ref _isDemo, value); }

    [Required]
    public string UnlockCode { get => _unlockCode; set => setValue(ref _unlockCode, value); }

    [JsonIgnore]
    public DateTime DemoFrom
    {
      // Throws ArgumentOutOfRangeException if the stored parts do not form a real date, such as
      // month 2 with day 30, which the separate setters allow.
      get => new DateTime(this.DemoFromYear, this.DemoFromMonth, this.DemoFromDay);
      set
      {
        // Only the date part is compared, so a new time on the same day changes nothing and raises
        // no events.
        if (_demoFromYear != value.Year || _demoFromMonth != value.Month || _demoFromDay != value.Day)
        {
          this._demoFromYear = value.Year;
          this._demoFromMonth = value.Month;
          this._demoFromDay = value.Day;

          // Moving the start also rewrites the stored To fields to DEMO_DAYS later; a start of 30
          // January gives To fields of 1 February.
          var to = value.AddDays(DEMO_DAYS);

          _demoToYear = to.Year;
          _demoToMonth = to.Month;
          _demoToDay = to.Day;

          onPropertyChanged(nameof(DemoFrom), nameof(DemoTo), nameof(DemoFromYear), nameof(DemoFromMonth), nameof(DemoFromDay), nameof(DemoToYear), nameof(DemoToMonth), nameof(DemoToDay));
        }
      }

    }
    public int DemoFromYear
    {
      get => _demoFromYear;
      set => setValue(ref _demoFromYear, value, nameof(DemoFromYear), nameof(DemoFrom));
    }
    public int DemoFromMonth
    {
      get => _demoFromMonth;
      set => setValue(ref _demoFromMonth, value, nameof(DemoFromMonth), nameof(DemoFrom));
    }
    public int DemoFromDay
    {
      get => _demoFromDay;
      set => setValue(ref _demoFromDay, value, nameof(DemoFromDay), nameof(DemoFrom));
    }
    [JsonIgnore]
    public DateTime DemoTo
    {
      // DemoTo is always derived from DemoFrom, not from the DemoTo* fields. Setting it moves the
      // start back by DEMO_DAYS.
      get => DemoFrom.AddDays(DEMO_DAYS);
      set => DemoFrom = value.AddDays(-DEMO_DAYS);
    }
    public int DemoToYear
    {
      get => _demoToYear;
      set => setValue(ref _demoToYear, value, nameof(DemoToYear), nameof(DemoTo));
    }
    public int DemoToMonth
    {
      get => _demoToMonth;
      set => setValue(ref _demoToMonth, value, nameof(DemoToMonth), nameof(DemoTo));
    }
    public int DemoToDay
    {
      get => _demoToDay;
      set => setValue(ref _demoToDay, value, nameof(DemoToDay), nameof(DemoTo));
    }
    public string DemoDescription { get => _demoDescription; set => setValue(ref _demoDescription, value); }

    /// <summary>
    /// Used to support on line ID checks for unlock codes.
    /// </summary>
    public string Domain { get => _domain; set => setValue(ref _domain, value); }
    
    public string GenerateDomain(string machineID = null)
    {
      // With no argument, the domain is tied to this computer's calculated ID.
      if (machineID == null)
        machineID = UnlockCodeHelper.CalculatedMachineId;

      // Blank address parts are dropped and the rest are trimmed and joined with spaces. The
      // result then becomes one dash-separated item among the contact fields.
      var combinedAddress =
        string.Join(" ",
                    new[] { AddressLine1, AddressLine2, AddressCity, AddressState, AddressZip }
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim()));

      var combinedName =
        string.Join("-",
                    new[] { Name, CompanyName, Email, Phone, combinedAddress }
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim()));

      // Dashes are stripped from the ID, so AB-CD becomes the 8-character suffix "-ID ABCD",
      // leaving 248 characters for the name part.
      machineID = "-ID " + machineID.Replace("-", "");

      var shortname = combinedName.Substring(0, Math.Min(combinedName.Length, MAXDOMAINLENGTH - machineID.Length)) + machineID;
      // Replacement happens after truncation and swaps one character for one, so the length set
      // above is kept.
      return System.Text.RegularExpressions.Regex.Replace(shortname, @"[^@+a-zA-Z0-9.-_/ ]", "_");
    }

    /// <summary>
    /// Returns a message if the credentials indicate something is not entered correctly
    /// </summary>
    /// <returns></returns>
    public string CredentialsInvalidMessage()
    {
      // Checks stop at the first failure, so only one problem is reported at a time; null means
      // every check passed.
      if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(CompanyName) || string.IsNullOrWhiteSpace(UnlockCode))
        return "Please enter all the required fields (Name, Email, Company Name and Unlock Code)";

      if (!EmailUtil.IsEmailSyntaxValid(Email))
        return "Please enter a valid email";

      // Lengths are measured on the untrimmed strings, so leading or trailing spaces count.
      if (Name.Length < 2)
        return "Name is too short";

      if (CompanyName.Length < 2)
        return "Company Name is too short";

      return null;
    }

    /// <summary>
    /// Encode this into a single string we can pass between client/server for installation on client.
    /// </summary>
    /// <returns></returns>
    public string Encode()
    {
      // The key is this computer's calculated machine ID, so Decode on another computer uses a
      // different key.
      return CryptoHelpers.EncryptString(Base64.Encode(JsonConvert.SerializeObject(this)), UnlockCodeHelper.CalculatedMachineId);
    }

    /// <summary>
    /// Decode/recreate a UnlockDetailsSnapshot from it's encoded form
    /// </summary>
    /// <param name="encryptedContent"></param>
    /// <returns></returns>
    public static UnlockDetailsSnapshot Decode(string encryptedContent)
    {
      try
      {
        // Blank input, or any failure while decoding, logs the problem and returns null instead of
        // throwing.
        if (!string.IsNullOrWhiteSpace(encryptedContent))
          return JsonConvert.DeserializeObject<UnlockDetailsSnapshot>(Base64.Decode(CryptoHelpers.StringDecrypt(encryptedContent, UnlockCodeHelper.CalculatedMachineId)));
      }
      catch (Exception e)
      {
        Telemetry.TrackException(e);
        Telemetry.Error("Failed to decrypt: " + encryptedContent);
      }
      return null;
    }

    /// <summary>
    /// True if this contains a valid product code or if it has a valid dealer demo
    /// </summary>
    /// <param name="expectedProduct"></param>
    /// <returns></returns>
    public bool IsActive(SolroraSoftwareNames expectedProduct)
    {
      // A running demo makes the snapshot active for any product. Otherwise the code must match
      // the product and a non-blank Domain must be present.
      return IsDealerDemo || (MatchesProduct(expectedProduct) && !string.IsNullOrWhiteSpace(Domain));
    }

    /// <summary>
    /// Returns true if the validity of the code matches the expectedProduct
    /// It does not look at dealer demos
    /// </summary>
    /// <param name="expectedProduct"></param>
    /// <returns></returns>
    public bool MatchesProduct(SolroraSoftwareNames expectedProduct)
    {
      // MachineID is not checked ... 
      return UnlockCodeHelper.IsValidCode(UnlockCode, expectedProduct);
    }
  }
}
