/*
 * Dealer contact model that reports validation errors to data-binding UI through
 * INotifyDataErrorInfo. Each of the four fields has a Required attribute that rejects empty
 * strings. Every property change raises ErrorsChanged for that property, so bound controls query
 * GetErrors again. Error and GetErrors both rerun validation over the whole object on each call,
 * so no error state is cached.
 */
using CommonLib.HelperCode;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace UnlockLib
{
  public class DealerDetails : NotifyPropertyChanged, INotifyDataErrorInfo
  {
    private string _dealerGroup = string.Empty;
    private string _contact = string.Empty;
    private string _email = string.Empty;
    private string _phone = string.Empty;
    private readonly ValidationContext _validationContext;

    public DealerDetails()
    {
      // One validation context per instance is created here and reused by every later validation
      // call.
      _validationContext = new ValidationContext(this);
      // Every change is forwarded as ErrorsChanged, so the binding asks again even when a value
      // has just become valid.
      this.PropertyChanged += (s, e) => ErrorsChanged?.Invoke(s, new System.ComponentModel.DataErrorsChangedEventArgs(e.PropertyName));
    }

    [Required(AllowEmptyStrings = false, ErrorMessage = "You must enter the name of your dealership")]
    public string DealerGroup
    {
      get => _dealerGroup;
      set => setValue(ref _dealerGroup, value);
    }

    [Required(AllowEmptyStrings = false, ErrorMessage = "You must enter a dealer contact name")]
    public string Contact
    {
      get => _contact;
      set => setValue(ref _contact, value);
    }

    [Required(AllowEmptyStrings = false, ErrorMessage = "You must enter a dealer contact email")]
    public string Email
    {
      get => _email;
      set => setValue(ref _email, value);
    }

    [Required(AllowEmptyStrings = false, ErrorMessage = "You must enter a dealer contact phone number")]
    public string Phone
    {
      get => _phone;
      set => setValue(ref _phone, value);
    }

    public event System.EventHandler<System.ComponentModel.DataErrorsChangedEventArgs> ErrorsChanged;

    public bool HasErrors => Error != null;

    public string Error
    {
      get
      {
        var results = new List<ValidationResult>();
        if (!Validator.TryValidateObject(this, _validationContext, results))
        {
          // Only the first failure is returned; with both DealerGroup and Email empty, only the
          // dealership message appears.
          return results.First().ErrorMessage;
        }
        return null;
      }
    }

    public IEnumerable GetErrors(string propertyName)
    {
      var results = new List<ValidationResult>();
      // The whole object is validated and the results are filtered to one property, so a property
      // without an attribute gets an empty sequence.
      Validator.TryValidateObject(this, _validationContext, results);
      return results.Where(r => r.MemberNames.Contains(propertyName)).Select(r => r.ErrorMessage);
    }

    public override string ToString()
    {
      return DealerGroup + ',' + Contact + ',' + Phone + ',' + Email;
    }
  }
}
