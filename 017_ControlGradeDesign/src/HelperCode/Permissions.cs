using CommonLib.HelperCode;
using System;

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
            // A feature is On if the licence runs until or past its release date, Preview if it
            // does not but preview mode is set, and Off otherwise.
            Permission allowAfter(DateTime releaseDate)
            {
                if (licenseExpiry >= releaseDate)
                {
                    return Permission.On;
                }
                else if (previewMode)
                {
                    return Permission.Preview;
                }
                return Permission.Off;
            }

            // Since DateTime.MinValue is never later than any expiry, AdvancedFeatures is always
            // On.
            DateTime advReleaseDate = DateTime.MinValue;
            DateTime ultimateReleaseDate2022v1 = new DateTime(2022, 11, 1);

            AdvancedFeatures = allowAfter(advReleaseDate);
            Ultimate2022v1 = allowAfter(ultimateReleaseDate2022v1);
        }

        Permission _advancedFeatures;
        public Permission AdvancedFeatures { get => _advancedFeatures; set => setValue(ref _advancedFeatures, value); }

        Permission _ultimate2022v1 = Permission.On;
        public Permission Ultimate2022v1 { get => _ultimate2022v1; set => setValue(ref _ultimate2022v1, value); }
    }
}
