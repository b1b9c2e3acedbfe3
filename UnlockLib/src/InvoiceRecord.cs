/*
 * Keeps each invoice record as an indented JSON file whose name is the unlock code plus a suffix
 * for its state, inside an InvoiceRecords folder chosen per product. The state is not stored in
 * the record itself. FindState derives it either from a marker word in the code or from which
 * state's file exists. Write moves a record to a new state by deleting other states' files before
 * writing. Find trims the code, locates and reads its file, and reports the state. Codes are cut
 * at the first dash or space before any folder is chosen.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Caching;

namespace UnlockLib
{
    public class InvoiceRecord: NotifyPropertyChanged
    {
        private DealerDetails _dealerDetails = new DealerDetails();
        [Obsolete("Don't use this for anything, it's here exclusively as a visual check for suspicious unlocks")]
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

        private string _unlockCode = string.Empty;
        public string UnlockCode
        {
            get { return _unlockCode; }
            set { setValue(ref _unlockCode, value, nameof(UnlockCode)); }
        }

        private string _claimedBy;
        public string ClaimedBy
        {
            get { return _claimedBy; }
            set { setValue(ref _claimedBy, value, nameof(ClaimedBy)); }
        }

        private string _claimedByComputerName;
        public string ClaimedByComputerName
        {
            get { return _claimedByComputerName; }
            set { setValue(ref _claimedByComputerName, value, nameof(ClaimedByComputerName)); }
        }

        private static MemoryCache Cache;

        /// <summary>
        /// Returns (null, NotFound) when no file exists for the code. Otherwise the reported state
        /// is computed from the untrimmed code, so a marker such as "-revoked" in the caller's
        /// string overrides the state of the file that was read.
        /// </summary>
        public static (InvoiceRecord invoice, UnlockState state) Find(string unlockCode)
        {
            var original = unlockCode;
            unlockCode = TrimUnlockCode(unlockCode);

            var sourceFolder = getSourceFolder(unlockCode);
            var state = FindState(unlockCode, sourceFolder);
            if (state == UnlockState.NotFound) return (null, UnlockState.NotFound);

            // Reads the file of the state just found on disk, so the path is one that existed when
            // FindState checked it.
            var record = JsonConvert.DeserializeObject<InvoiceRecord>(File.ReadAllText(getFilePath(unlockCode, state, sourceFolder)));
            return (record, FindState(original, sourceFolder));
        }

        public static UnlockState FindState(string unlockCode, string sourceFolderToLookIn = null)
        {
            // Case-sensitive substring checks on the untrimmed code; when one matches, the state
            // is returned without touching the disk.
            if (unlockCode.Contains("revoked")) return UnlockState.Revoked;
            if (unlockCode.Contains("cancelled")) return UnlockState.Cancelled;
            if (unlockCode.Contains("upgraded")) return UnlockState.Upgraded;

            unlockCode = TrimUnlockCode(unlockCode);
            // Only codes the helper recognises and validates for their product, or codes of
            // exactly eleven characters, are looked up on disk; anything else is NotFound.
            if ((UnlockCodeHelper.GetProduct(unlockCode).HasValue && UnlockCodeHelper.IsValidCode(unlockCode, UnlockCodeHelper.GetProduct(unlockCode).Value))
                || unlockCode.Length == 11)
            {
                var sourceFolder = sourceFolderToLookIn ?? getSourceFolder(unlockCode);

                // Files are probed in this order, so when several state files exist for one code
                // the earliest wins, e.g. Cancelled over Claimed.
                foreach (var state in new[] { UnlockState.Cancelled, UnlockState.Revoked, UnlockState.Upgraded, UnlockState.Claimed, UnlockState.Unclaimed })
                {
                    if (File.Exists(getFilePath(unlockCode, state, sourceFolder))) return state;
                }

                return UnlockState.NotFound;
            }

            return UnlockState.NotFound;
        }

        /// <summary>
        /// Keeps the text before the first '-' and then before the first space, e.g. "ABC-claimed"
        /// gives "ABC" and "ABC 12" gives "ABC".
        /// </summary>
        public static string TrimUnlockCode(string unlockCode) => unlockCode.Split('-')[0].Split(' ')[0];

        public static string GetFilePath(string unlockCode, UnlockState state)
        {
            var sourceFolderInvoiceRecords = getSourceFolder(unlockCode);
            return getFilePath(unlockCode, state, sourceFolderInvoiceRecords);
        }

        /// <summary>
        /// Each pass of the loop deletes the file FindState reports and asks again, stepping
        /// through stale state files in probe order. It stops at NotFound or when the target
        /// state's file is the one reported. The folder is then created if needed and the record is
        /// written.
        /// </summary>
        public void Write(UnlockState state)
        {
            var path = GetFilePath(UnlockCode, state);
            var stateBefore = FindState(UnlockCode);
            while (stateBefore != UnlockState.NotFound && stateBefore != state)
            {
                File.Delete(GetFilePath(UnlockCode, stateBefore));
                stateBefore = FindState(UnlockCode);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Unclaimed uses the bare code; the other states add "-claimed", "-revoked", "-cancelled"
        /// or "-upgraded" before ".txt". Any other state, including NotFound, throws.
        /// </summary>
        private static string getFilePath(string unlockCode, UnlockState state, string sourceFolderInvoiceRecords)
        {
            switch (state)
            {
                case UnlockState.Unclaimed: return Path.Combine(sourceFolderInvoiceRecords, unlockCode + ".txt");
                case UnlockState.Claimed: return Path.Combine(sourceFolderInvoiceRecords, unlockCode + "-claimed.txt");
                case UnlockState.Revoked: return Path.Combine(sourceFolderInvoiceRecords, unlockCode + "-revoked.txt");
                case UnlockState.Cancelled: return Path.Combine(sourceFolderInvoiceRecords, unlockCode + "-cancelled.txt");
                case UnlockState.Upgraded: return Path.Combine(sourceFolderInvoiceRecords, unlockCode + "-upgraded.txt");
                default: throw new InvalidOperationException("Unknown state for unlock type");
            }
        }

        private static string getSourceFolder(string unlockCode)
        {
            unlockCode = TrimUnlockCode(unlockCode);
            var product = UnlockCodeHelper.GetProduct(unlockCode);
            // An eleven-character code is filed under SOLRORAVellezo1 whatever product the helper
            // reports.
            if (unlockCode.Length == 11) product = SolroraSoftwareNames.SOLRORAVellezo1;

            // SOLRORAVellezo2 records may sit in the SOLRORAVellezo1 folder; that folder is used only when a
            // record for the code already exists there.
            if (product == SolroraSoftwareNames.SOLRORAVellezo2)
            {
                var vellezoPlusPath = Path.Combine(UnlockDetails.GetBasePathOf(SolroraSoftwareNames.SOLRORAVellezo1), "InvoiceRecords");
                // Passes the folder explicitly, so this FindState call does not come back into
                // getSourceFolder.
                if (InvoiceRecord.FindState(unlockCode, vellezoPlusPath) != UnlockState.NotFound) return vellezoPlusPath;
            }

            // Otherwise the InvoiceRecords folder under the base path of the product the helper
            // reported, or of SOLRORAVellezo1 for an eleven-character code.
            return Path.Combine(UnlockDetails.GetBasePathOf(product), "InvoiceRecords");
        }
    }
}
