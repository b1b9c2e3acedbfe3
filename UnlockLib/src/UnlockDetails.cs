/*
 * Holds the dealer, customer, licence and computer details of one unlock request as an object that
 * raises property-change notifications, and turns them into target folders and a smaller
 * ClientSideLicenceInfo. Every folder path goes through GetBasePathOf, which maps a product to a
 * named folder below overrideBasePath and throws for any product it does not list, null included.
 * InvoiceRecord also calls GetBasePathOf for its InvoiceRecords folders, so renaming a folder here
 * moves where those records are read and written. FromSnapshot builds an instance from an
 * UnlockDetailsSnapshot plus a product.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.IO;

namespace UnlockLib
{
    [Obsolete("Use UnlockDetailsSnapshot instead.")]
    public class UnlockDetails : NotifyPropertyChanged
    {
        /// <summary>
        /// Each nested details object starts as a new instance, so a freshly built object can be
        /// validated or converted without null checks unless a setter later assigns null.
        /// </summary>
        private DealerDetails _dealerDetails = new DealerDetails();
        public DealerDetails DealerDetails
        {
            get { return _dealerDetails; }
            set { setValue(ref _dealerDetails, value, nameof(DealerDetails)); }
        }

        private CustomerDetails _customerDetails = new CustomerDetails();
        public CustomerDetails CustomerDetails
        {
            get { return _customerDetails; }
            set { setValue(ref _customerDetails, value, nameof(CustomerDetails)); }
        }

        private LicenceDetails _licenceDetails = new LicenceDetails();
        public LicenceDetails LicenceDetails
        {
            get { return _licenceDetails; }
            set { setValue(ref _licenceDetails, value, nameof(LicenceDetails)); }
        }

        private ComputerDetails _computerDetails = new ComputerDetails();
        public ComputerDetails ComputerDetails
        {
            get { return _computerDetails; }
            set { setValue(ref _computerDetails, value, nameof(ComputerDetails)); }
        }

        private string _installerVersion;
        public string InstallerVersion
        {
            get { return _installerVersion; }
            set { setValue(ref _installerVersion, value, nameof(InstallerVersion)); }
        }

        /// <summary>
        /// Returns the first non-empty message, checking dealer, then customer, then licence, so an
        /// empty string means all three passed. The dealer is checked through its Error property,
        /// while customer and licence use their own ValidationErrorMessage methods, each called a
        /// second time when it reports an error.
        /// </summary>
        public string ValidationErrorMessage()
        {
            if (!string.IsNullOrEmpty(DealerDetails.Error)) return DealerDetails.Error;
            if (!string.IsNullOrEmpty(CustomerDetails.ValidationErrorMessage())) return CustomerDetails.ValidationErrorMessage();
            if (!string.IsNullOrEmpty(LicenceDetails.ValidationErrorMessage())) return LicenceDetails.ValidationErrorMessage();
            return string.Empty;
        }

        /// <summary>
        /// Reads through LicenceDetails.SaleDetails and LicenceDetails.DemoDetails, so a null
        /// LicenceDetails or SaleDetails makes this throw a NullReferenceException instead of
        /// returning a partial result.
        /// </summary>
        public ClientSideLicenceInfo ToClientSideLicenceInfo()
        {
            return new ClientSideLicenceInfo
            {
                MachineId = ComputerDetails.MachineId,
                DealerDemoDetails = LicenceDetails.DemoDetails,
                UnlockCode = LicenceDetails.SaleDetails.UnlockCode
            };
        }

        /// <summary>
        /// Throws NotImplementedException when no product is set or it is unknown.
        /// </summary>
        public string GetTargetFolderUnlocks()
        {
            return Path.Combine(GetBasePathOf(LicenceDetails.SoftwareId), "Unlocks");
        }

        /// <summary>
        /// Uses the same product folder as GetTargetFolderUnlocks, with the TimedDemos subfolder
        /// instead, and throws the same way when no product is set or it is unknown. For example,
        /// SOLRORADesign2 gives C:\SOLRORA\SOLRORA Design 2\TimedDemos with the default root.
        /// </summary>
        public string GetTargetFolder()
        {
            return Path.Combine(GetBasePathOf(LicenceDetails.SoftwareId), "TimedDemos");
        }

        /// <summary>
        /// All product folders sit below this root; internal so it can be changed inside the
        /// assembly.
        /// </summary>
        internal static string overrideBasePath = @"C:\SOLRORA";
        /// <summary>
        /// Maps each product to its install folder name, e.g. SOLRORAVellezo2 maps to "SOLRORA Vellezo 2"
        /// and SOLRORAVellezo1 to "SOLRORA Vellezo" below the root.
        /// </summary>
        internal static string GetBasePathOf(SolroraSoftwareNames? software)
        {
            // A null product matches no case and falls to the default branch. Design and Vellezo
            // have separate folders for their two editions, while Apply2, Classic2, Plane2,
            // Survey2, Ditch2 and Levee2 map to folder names without a trailing 2. A new product
            // needs its own case here, or every path built from it throws.
            switch (software)
            {
                case SolroraSoftwareNames.SOLRORAApply2: return Path.Combine(overrideBasePath, "SOLRORA Apply");
                case SolroraSoftwareNames.SOLRORAVellezo2: return Path.Combine(overrideBasePath, "SOLRORA Vellezo 2");
                case SolroraSoftwareNames.SOLRORADesign1: return Path.Combine(overrideBasePath, "SOLRORA Design");
                case SolroraSoftwareNames.SOLRORADesign2: return Path.Combine(overrideBasePath, "SOLRORA Design 2");
                case SolroraSoftwareNames.iDitch: return Path.Combine(overrideBasePath, "iDitch");
                case SolroraSoftwareNames.SOLRORAClassic2: return Path.Combine(overrideBasePath, "SOLRORA Classic");
                case SolroraSoftwareNames.SOLRORAPlane2: return Path.Combine(overrideBasePath, "SOLRORA Plane");
                case SolroraSoftwareNames.SOLRORASurvey2: return Path.Combine(overrideBasePath, "SOLRORA Survey");
                case SolroraSoftwareNames.SOLRORADitch2: return Path.Combine(overrideBasePath, "SOLRORA Ditch");
                case SolroraSoftwareNames.SOLRORALevee2: return Path.Combine(overrideBasePath, "SOLRORA Levee");
                case SolroraSoftwareNames.SOLRORAVellezo1: return Path.Combine(overrideBasePath, "SOLRORA Vellezo");
                default: throw new NotImplementedException("Unknown product id");
            }
        }

        /// <summary>
        /// Builds the older details shape from a snapshot, taking computer details from the current
        /// machine rather than the snapshot.
        /// </summary>
        public static UnlockDetails FromSnapshot(UnlockDetailsSnapshot details, SolroraSoftwareNames product)
        {
            // DemoDetails takes From then To in initialiser order; To is set last, so the start
            // becomes DemoTo minus DEMO_DAYS and DemoFrom has no lasting effect.
            return new UnlockDetails
            {
                DealerDetails = new DealerDetails
                {
                    DealerGroup = details.DealerGroup,
                    Contact = details.DealerContactName
                },
                LicenceDetails = new LicenceDetails
                {
                    UnlockType = details.IsDemo ? UnlockTypes.Demo : UnlockTypes.Sale,
                    SoftwareId = product,
                    DemoDetails = new DemoDetails
                    {
                        Description = details.DemoDescription,
                        From = details.DemoFrom,
                        To = details.DemoTo
                    },
                    SaleDetails = new SaleDetails
                    {
                        UnlockCode = details.UnlockCode
                    }
                },
                ComputerDetails = UnlockLib.ComputerDetails.Generate(),
                CustomerDetails = UnlockLib.CustomerDetails.FromShapshot(details)
            };
        }
    }
}
