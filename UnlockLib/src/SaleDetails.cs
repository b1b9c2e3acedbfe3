/*
 * Holds the unlock code and reference number of a sale; both start empty and raise change
 * notifications when set. Only the unlock code is validated: it must be non-empty, and an empty
 * returned message means valid.
 */
using CommonLib.HelperCode;

namespace UnlockLib
{
    public class SaleDetails : NotifyPropertyChanged
    {
        private string _unlockCode = string.Empty;
        public string UnlockCode
        {
            get { return _unlockCode; }
            set { setValue(ref _unlockCode, value, nameof(UnlockCode)); }
        }

        private string _referenceNumber = string.Empty;
        public string ReferenceNumber
        {
            get { return _referenceNumber; }
            set { setValue(ref _referenceNumber, value, nameof(ReferenceNumber)); }
        }

        public string ValidationErrorMessage()
        {
            // Any non-empty code passes here; its format is not checked.
            if (string.IsNullOrEmpty(UnlockCode)) return "You must enter an unlock code.";
            return string.Empty;
        }
    }
}
