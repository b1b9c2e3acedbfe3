/*
 * Bundles a licence request: its unlock type, sale and demo detail objects, and an optional
 * software id. The two detail objects start as new empty instances. Validation uses the sale
 * details when the type is Sale and the demo details for every other type, so only one of them is
 * ever checked.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;

namespace UnlockLib
{
    public class LicenceDetails : NotifyPropertyChanged
    {
        private UnlockTypes _unlockType;
        public UnlockTypes UnlockType
        {
            get { return _unlockType; }
            set { setValue(ref _unlockType, value, nameof(UnlockType)); }
        }

        private SaleDetails _saleDetails = new SaleDetails();
        public SaleDetails SaleDetails
        {
            get { return _saleDetails; }
            set { setValue(ref _saleDetails, value, nameof(SaleDetails)); }
        }

        private DemoDetails _demoDetails = new DemoDetails();
        public DemoDetails DemoDetails
        {
            get { return _demoDetails; }
            set { setValue(ref _demoDetails, value, nameof(DemoDetails)); }
        }

        private SolroraSoftwareNames? _softwareId;
        public SolroraSoftwareNames? SoftwareId
        {
            get { return _softwareId; }
            set { setValue(ref _softwareId, value, nameof(SoftwareId)); }
        }

        /// <summary>
        /// Returns the chosen details' message unchanged; an empty string means valid.
        /// </summary>
        public string ValidationErrorMessage()
        {
            if (UnlockType == UnlockTypes.Sale) return SaleDetails.ValidationErrorMessage();
            return DemoDetails.ValidationErrorMessage();
        }
    }
}
