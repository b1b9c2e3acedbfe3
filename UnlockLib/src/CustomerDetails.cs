/*
 * Obsolete customer contact record with change notification, convertible to and from text.
 * ToString joins the nine fields with bare commas, and ToCsvString quotes and escapes each one.
 * FromArray reads the same nine fields back by position, so all three must keep one field order.
 * FromShapshot copies the matching fields from an UnlockDetailsSnapshot, and
 * ValidationErrorMessage names the first missing required field.
 */
using CommonLib.HelperCode;
using System;

namespace UnlockLib
{
  [Obsolete("Use UnlockDetailsSnapshot instead.")]
  public class CustomerDetails : NotifyPropertyChanged
  {
    private string _name = string.Empty;
    private string _address1 = string.Empty;
    private string _address2 = string.Empty;
    private string _city = string.Empty;
    private string _state = string.Empty;
    private string _zip = string.Empty;
    private string _phone = string.Empty;
    private string _email = string.Empty;
    private string _notes = string.Empty;

    public string Name
    {
      get => _name;
      set => setValue(ref _name, value);
    }

    public string Address1
    {
      get => _address1;
      set => setValue(ref _address1, value);
    }

    public string Address2
    {
      get => _address2;
      set => setValue(ref _address2, value);
    }

    public string City
    {
      get => _city;
      set => setValue(ref _city, value);
    }

    public string State
    {
      get => _state;
      set => setValue(ref _state, value);
    }

    public string Zip
    {
      get => _zip;
      set => setValue(ref _zip, value);
    }

    public string Phone
    {
      get => _phone;
      set => setValue(ref _phone, value);
    }

    public string Email
    {
      get => _email;
      set => setValue(ref _email, value);
    }

    public string Notes
    {
      get => _notes;
      set => setValue(ref _notes, value);
    }

    public override string ToString()
    {
      // Fields are neither quoted nor escaped, so a comma inside a field shifts every later
      // column; ToCsvString is the form that keeps such commas intact.
      return Name + ',' + Address1 + ',' + Address2 + ',' + City + ',' + State + ',' + Zip + ',' + Phone + ',' + Email + ',' + Notes;
    }

    public string ToCsvString()
    {
      return '"' + CsvEscape(Name) + '"' + ',' + '"' + CsvEscape(Address1) + '"' + ',' + '"' + CsvEscape(Address2) + '"' + ',' + '"' + CsvEscape(City) + '"' + ',' + '"' + CsvEscape(State) + '"' + ',' + '"' + CsvEscape(Zip) + '"' + ',' + '"' + CsvEscape(Phone) + '"' + ',' + '"' + CsvEscape(Email) + '"' + ',' + '"' + CsvEscape(Notes) + '"';
    }

    private static string CsvEscape(string value)
    {
      // Null becomes empty and each double quote is doubled, the usual CSV escape inside a quoted
      // field, so one quote character becomes two.
      return (value ?? string.Empty).Replace("\"", "\"\"");
    }

    public static CustomerDetails FromArray(string[] array)
    {
      // Expects at least nine elements in the order Name through Notes; a shorter array throws
      // IndexOutOfRangeException.
      return new CustomerDetails
      {
        Name = array[0],
        Address1 = array[1],
        Address2 = array[2],
        City = array[3],
        State = array[4],
        Zip = array[5],
        Phone = array[6],
        Email = array[7],
        Notes = array[8]
      };
    }

    public static CustomerDetails FromShapshot(UnlockDetailsSnapshot snapshot)
    {
      // Notes has no counterpart in the snapshot and keeps its empty default. Company name and the
      // dealer fields are not carried over.
      return new CustomerDetails
      {
        Name = snapshot.Name,
        Address1 = snapshot.AddressLine1,
        Address2 = snapshot.AddressLine2,
        City = snapshot.AddressCity,
        State = snapshot.AddressState,
        Zip = snapshot.AddressZip,
        Phone = snapshot.Phone,
        Email = snapshot.Email
      };
    }

    public string ValidationErrorMessage()
    {
      // Checks run in a fixed order and stop at the first gap. State, Address2 and Notes are
      // optional, and only null or empty fail, so a whitespace value passes.
      if (string.IsNullOrEmpty(Name))
        return "You must enter a customer name.";
      else if (string.IsNullOrEmpty(Address1))
        return "You must enter an address.";
      else if (string.IsNullOrEmpty(City))
        return "You must enter a city.";
      else if (string.IsNullOrEmpty(Zip))
        return "You must enter a zip code.";
      else if (string.IsNullOrEmpty(Email))
        return "You must enter an email.";
      else if (string.IsNullOrEmpty(Phone))
        return "You must enter a phone number.";

      // An empty string, not null, means valid here.
      return string.Empty;
    }
  }
}
