using CommonLib.HelperCode;
using System;
using System.Threading.Tasks;
using UnlockLib;

namespace ControlGradeDesign.HelperCode
{
    public class Permissions : NotifyPropertyChanged
    {
        public Permissions() : this(new DateTime(2021, 1, 1), true)
        { }

        /// <summary>
        /// The first argument is the licence expiry date and is compared against each feature's
        /// release date.
        /// </summary>
        public Permissions(DateTime product, bool previewMode)
        {
            SetFor(product, previewMode);
        }

        public void SetFor(DateTime licenseExpiry, bool previewMode)
        {
            // A feature is Enabled if the licence runs until or past its release date, Disabled
            // (shown, not usable) if it does not but preview mode is set, and Hidden otherwise.
            Permission allowAfter(DateTime releaseDate)
            {
                if (licenseExpiry >= releaseDate)
                {
                    return Permission.Enabled;
                }
                else if (previewMode)
                {
                    return Permission.Disabled;
                }
                return Permission.Hidden;
            }

            // Since DateTime.MinValue is never later than any expiry, AdvancedFeatures is always
            // Enabled.
            DateTime advReleaseDate = DateTime.MinValue;
            DateTime ultimateReleaseDate2022v1 = new DateTime(2022, 11, 1);

            AdvancedFeatures = allowAfter(advReleaseDate);
            Ultimate2022v1 = allowAfter(ultimateReleaseDate2022v1);
        }

        /// <summary>
        /// Asks the licence server about the stored credentials: true when the licence is not
        /// registered there (the stored domain is then cleared and saved, as CheckUnlockCode does),
        /// null when it is registered or nothing is known (no domain stored, or a server error).
        /// </summary>
        public static async Task<bool?> QueryUnregistered()
        {
            var credentials = Windows.CredentialsWindow.loadCredentialsFromDisk();
            if (string.IsNullOrEmpty(credentials.Domain))
            {
                return null;
            }
            var apiResponse = await WordpressLicenceAPI.StatusCheckAsync(credentials);
            if (apiResponse.IsServerError || apiResponse.IsSuccess)
            {
                return null;
            }
            credentials.Domain = null;
            Windows.CredentialsWindow.saveCredentialsToDisk(credentials);
            return true;
        }

        Permission _advancedFeatures;
        public Permission AdvancedFeatures { get => _advancedFeatures; set => setValue(ref _advancedFeatures, value); }

        Permission _ultimate2022v1 = Permission.Enabled;
        public Permission Ultimate2022v1 { get => _ultimate2022v1; set => setValue(ref _ultimate2022v1, value); }
    }
}
