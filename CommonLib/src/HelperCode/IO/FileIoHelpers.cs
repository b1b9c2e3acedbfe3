/*
 * Static helpers for a Windows desktop app's file work: reading the first lines of text files,
 * save and open dialogs, cleaning and shortening names, copying folders, raw byte reads and
 * writes, XML and progress-reporting deserialization, and sniffing whether a file is binary or
 * CSV-like. Most methods stand alone. The list-returning line reader is shared by FileIsCsvLike,
 * the string line reader by the even-spread reader, and the untyped DeserializeFromString by its
 * generic overload. Several methods report failure through a message box, a false result or an
 * error string instead of throwing. The byte readers and the list line reader let exceptions reach
 * the caller.
 */
using Microsoft.VisualBasic.FileIO;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using static CommonLib.HelperCode.IO.FileIoHelpers;

namespace CommonLib.HelperCode.IO
{
    public class FileIoHelpers
    {
        /// <summary>
        /// Kept without a leading dot.
        /// </summary>
        public static readonly string SHAPEFILE_EXTENSION = "shp";

        /// <summary>
        /// Given a NTEXT data file path, split the specified number of lines among multiple, evenly.
        /// </summary>
        /// <param name="filenames"></param>
        /// <param name="n"></param>
        /// <param name="lines"></param>
        /// <returns></returns>
        public static string ReadEvenSpreadOfFirstLinesFromTextFiles(ICollection<string> filenames, int n, out string lines)
        {
            int filenameCount = filenames.Count;
            // Each file is asked for the same share of n, rounded up, so the total can exceed n: n
            // = 10 over 3 files reads up to 4 lines from each, up to 12 in all.
            int linesToRead = (int)Math.Ceiling((double)n / filenameCount);
            StringBuilder sb = new StringBuilder();
            bool isFirst = true;
            string errors = string.Empty;
            // Messages from all failing files are gathered into one newline-separated string, each
            // followed by the file path in parentheses. An empty result means every file was read.
            Action<string, string> collectError = delegate (string errorText, string filePath)
            {
                if (errors != string.Empty) errors += "\n";
                errors += errorText + " (" + filePath + ")";
            };
            foreach (var f in filenames)
            {
                string line;
                // Files after the first skip their first line, so a line such as a header row
                // shared by all the files appears only once, from the first file. A file that
                // fails adds no lines, and the loop moves on to the next file.
                var errorMsg = ReadFirstNLinesFromTextFile(f, linesToRead, out line, isFirst == false);
                if (string.IsNullOrEmpty(errorMsg)) sb.Append(line); else collectError(errorMsg, f);
                isFirst = false;
            }
            lines = sb.ToString();
            return errors;
        }

        /// <summary>
        /// Appends up to n lines, each ending in a newline. Returns an empty string on success, or
        /// an error text otherwise. Exceptions are caught, logged through Telemetry and turned into
        /// that text, so callers check the return value instead of catching.
        /// </summary>
        public static string ReadFirstNLinesFromTextFile(string filename, int n, out string lines, bool skipFirstLine = false)
        {
            StringBuilder sb = new StringBuilder();
            string errorText = string.Empty;
            try
            {
                if (File.Exists(filename))
                {
                    using (StreamReader sr = File.OpenText(filename))
                    {
                        int i = 0;
                        string s = null;
                        while ((s = sr.ReadLine()) != null)
                        {
                            // The skipped line does not count toward n. The flag is a by-value
                            // parameter, so clearing it affects only this call.
                            if (skipFirstLine)
                            {
                                skipFirstLine = false;
                                continue;
                            }
                            sb.AppendLine(s);
                            i++;
                            // The count is checked after appending, so an n of zero or less still
                            // yields the first line.
                            if (i >= n) break;
                        }
                    }
                }
                else
                {
                    errorText = "File does not exist";
                }
            }
            catch (System.IO.IOException err)
            {
                Telemetry.TrackException(err, true);
                // An IOException, such as a sharing violation, gets an extra hint that the file
                // may be open in another program.
                errorText = err.Message + Environment.NewLine
                    + Environment.NewLine
                    + "Do you have the file open in another program?";
            }
            catch (Exception err)
            {
                Telemetry.TrackException(err, false);
                errorText = err.Message;
            }
            lines = sb.ToString();
            return errorText;
        }

        /// <summary>
        /// Variant with no error handling: a missing or locked file throws to the caller. The
        /// return value equals lines.Count, which is at most n for a positive n. A negative n
        /// throws when the list capacity is set.
        /// </summary>
        public static int ReadFirstNLinesFromTextFile(string filename, int n, out List<string> lines)
        {
            var count = 0;
            lines = new List<string>(n);
            using (StreamReader sr = File.OpenText(filename))
            {
                string s = null;
                while ((s = sr.ReadLine()) != null)
                {
                    lines.Add(s);
                    count++;
                    if (count >= n) break;
                }
            }
            return count;
        }

        /// <summary>
        /// Saves a pivot defintion object to disk as an xml file; pops UI to user.
        /// </summary>
        /// <param name="pivotDefinition"></param>
        /// <param name="outputFolder"></param>
        public static void SavePivotDefintion(PivotDefinition pivotDefinition, string outputFolder)
        {
            // A null definition only shows a message, and nothing is written.
            if (pivotDefinition == null)
            {
                MessageBoxHelper.Show(Translation._("There does not appear to be any info available to save?"), Translation._("What the...?"));
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = ".pivdef",
                    Filter = "Pivot Definitions (*.pivdef)|*.pivdef",
                    AddExtension = true,
                    OverwritePrompt = true,
                    InitialDirectory = outputFolder,
                    FileName = "Pivot Definition"
                };
            // ShowDialog returns a nullable bool, so only an explicit true continues; a cancel or
            // a closed dialog ends the method.
            var result = dlg.ShowDialog();
            if (result == true)
            {
                var fileName = dlg.FileName;
                // The extension is compared after lowercasing, so "x.PIVDEF" passes. Any other
                // extension ends the method without writing anything or showing a message.
                if (Path.GetExtension(fileName.ToLowerInvariant()) == ".pivdef")
                {
                    var xs = new XmlSerializer(typeof(PivotDefinition));
                    // StreamWriter creates the file or overwrites it; OverwritePrompt has already
                    // asked the user about an existing file.
                    using (TextWriter textWriter = new StreamWriter(fileName))
                    {
                        xs.Serialize(textWriter, pivotDefinition);
                    }
                    MessageBoxHelper.Show(Translation._("Definition saved!"));
                }
            }
        }

        /// <summary>
        /// This will clean the problematic characters out of a file/folder basename.
        /// @param unsafeName
        ///   The folder/file name to clean
        /// @param additionalInvalidChars
        ///   Other chars you don't want included ('~' for instance?)
        /// @returns
        ///   A safe folder/file name
        /// @see http://stackoverflow.com/questions/146134/how-to-remove-illegal-characters-from-path-and-filenames
        /// </summary>
        /// <param name="unsafeName"></param>
        /// <param name="additionalInvalidChars"></param>
        /// <returns></returns>
        public static string CleanFileOrFolderName(string unsafeName, string additionalInvalidChars = "")
        {
            // Builds one regex character class from the invalid file-name characters, the invalid
            // path characters and the caller's extras. The set is escaped so characters such as
            // '\' are taken literally. Every match is removed rather than replaced, so "a:b?c"
            // becomes "abc".
            var invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars()) + additionalInvalidChars;
            var regex = new Regex(string.Format("[{0}]", Regex.Escape(invalidChars)));
            return regex.Replace(unsafeName, "");
        }

        /// <summary>
        /// Pops a save file dialog box.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="defaultExt"></param>
        /// <param name="filter"></param>
        /// <param name="intialDirectory"></param>
        /// <returns></returns>
        public static string GetFilenameToSaveTo(string filename, string defaultExt, string filter, string intialDirectory)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = defaultExt,
                    Filter = filter,
                    AddExtension = true,
                    OverwritePrompt = true,
                };
            // An empty string means no initial folder. A non-empty folder is created first if it
            // is missing, so the dialog can open there. Null arguments throw on Length.
            if (intialDirectory.Length > 0)
            {
                //make sure folder exists
                if (!System.IO.Directory.Exists(intialDirectory)) System.IO.Directory.CreateDirectory(intialDirectory);
                //set folder
                dlg.InitialDirectory = intialDirectory;
            }
            if (filename.Length > 0) dlg.FileName = filename;
            var result = dlg.ShowDialog();
            // Returns the chosen full path, or an empty string when the user cancels.
            if (result == true)
                return dlg.FileName;
            return string.Empty;
        }

        /// <summary>
        /// Pops an open file dialog box
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="defaultExt"></param>
        /// <param name="filter"></param>
        /// <param name="intialDirectory"></param>
        /// <returns></returns>
        public static string GetFilenameToOpen(string filename, string defaultExt, string filter, string intialDirectory)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    DefaultExt = defaultExt,
                    Filter = filter,
                    AddExtension = true,
                };
            // When the folder exists and a name is given, the folder is combined into FileName
            // rather than set as InitialDirectory, so the dialog opens there with the name filled
            // in. When no name is given, only InitialDirectory is set.
            if (intialDirectory.Length > 0 && Directory.Exists(intialDirectory))
            {
                if (filename.Length > 0)
                {
                    dlg.FileName = Path.Combine(intialDirectory, filename);
                }
                else
                {
                    dlg.InitialDirectory = intialDirectory;
                }
            }
            else if (filename.Length > 0)
            {
                // A missing or empty folder is still combined with the name; Path.Combine with an
                // empty folder leaves just the name.
                dlg.FileName = Path.Combine(intialDirectory, filename);
            }
            var result = dlg.ShowDialog();
            if (result == true)
                return dlg.FileName;
            return string.Empty;
        }

        /// <summary>
        /// Pops an open file dialog box
        /// </summary>
        /// <param name="defaultExt"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static string[] GetFilenamesToOpen(string defaultExt, string filter)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                DefaultExt = defaultExt,
                Filter = filter,
                AddExtension = true,
                Multiselect = true
            };
            var result = dlg.ShowDialog();
            if (result == true)
                return dlg.FileNames;
            // Unlike the single-file dialogs, a cancel returns null rather than an empty string,
            // so callers must check for null.
            return null;
        }
        #region --- number padding / name truncation ---

        /// <summary>
        /// Restricts the size of a string, replacing the last two digits with the value of suffixNumber (which truncates the name if needed).
        /// </summary>
        /// <param name="name"></param>
        /// <param name="suffixNumber"></param>
        /// <param name="maxNameLength"></param>
        /// <returns></returns>
        public static string RestrictNameLengthAndAddSuffixIfNeeded(string name, int suffixNumber, int maxNameLength, string nameIfIsNullOrWhiteSpace = "unknown")
        {
            // A null or whitespace name is replaced by the fallback before its length is measured.
            name = string.IsNullOrWhiteSpace(name) ? nameIfIsNullOrWhiteSpace : name;
            // A name within the limit is returned unchanged, with no suffix. A longer name is cut
            // so that the name plus "_" plus the number fits exactly: "abcdefghijkl" with suffix 7
            // and limit 10 becomes "abcdefgh_7". The limit must be at least the suffix length, or
            // Substring throws.
            if (name.Length > maxNameLength)
            {
                //truncate & replace last two digits (valid in shapefile?)
                var suffix = "_" + suffixNumber.ToString();
                maxNameLength -= suffix.Length;
                name = name.Substring(0, maxNameLength) + suffix;
            }
            return name;
        }

        /// <summary>
        /// Restricts the size of a string, replacing the last two digits with the value of suffixNumber (truncates the name regardless).
        /// </summary>
        /// <param name="name"></param>
        /// <param name="suffixNumber"></param>
        /// <param name="maxNameLength"></param>
        /// <returns></returns>
        public static string RestrictNameLengthAndAlwaysAddSuffix(string name, int suffixNumber, int maxNameLength, string nameIfIsNullOrWhiteSpace = "unknown")
        {
            name = string.IsNullOrWhiteSpace(name) ? nameIfIsNullOrWhiteSpace : name;
            //truncate & replace last two digits (valid in shapefile?)
            var suffix = "_" + suffixNumber.ToString();
            // The suffix is always appended, and the name is cut only when name plus suffix would
            // exceed the limit. "abc" with 5 and limit 10 gives "abc_5". "abcdefghijkl" with 12
            // and limit 10 gives "abcdefg_12".
            maxNameLength -= suffix.Length;
            if (name.Length > maxNameLength)
            {
                name = name.Substring(0, maxNameLength);
            }
            name += suffix;
            return name;
        }

        #endregion

        #region --- folder/file ops --- 

        /// <summary>
        /// Folder copy utility.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            bool result = false;
            try
            {
                // Check if the target directory exists, if not, create it.
                if (!target.Exists)
                    target.Create();

                // Copy each file into it’s new directory.
                foreach (FileInfo fi in source.GetFiles())
                {
                    // Existing files of the same name in the target are overwritten.
                    fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                }

                // Copy each subdirectory using recursion.
                bool subfoldersCopied = true;
                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    DirectoryInfo nextTargetSubDir =
                        target.CreateSubdirectory(diSourceSubDir.Name);
                    // A failure in a subfolder is reported by that inner call, which returns
                    // false; the other subfolders are still copied, and the outer copy reports false.
                    if (!CopyAll(diSourceSubDir, nextTargetSubDir)) subfoldersCopied = false;
                }
                // True only when every file at this level was copied and every subfolder copy
                // returned true.
                result = subfoldersCopied; // DONE
            }
            catch (Exception ex)
            {
                // Any exception at this level is logged, shown to the user and reported as false.
                // Files already copied stay where they are.
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show("There was a problem copying " + source.FullName + " to " + target.FullName + "." + Environment.NewLine + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Uses a file copy stream to write a memory stream to disk.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="ms"></param>
        public static void WriteMemoryStreamToDisk(string filename, MemoryStream ms)
        {
            if (File.Exists(filename)) File.Delete(filename);
            // ToArray copies the stream's whole contents, whatever its current Position.
            WriteByteArrayToDisk(ms.ToArray(), filename);
        }
        public static MemoryStream ReadMemoryStreamFromDisk(string filename)
        {
            var ms = new MemoryStream();
            byte[] bytes = ReadFileBytes(filename);
            // After Write, the stream's Position is at its end, so a caller must seek back to 0
            // before reading from it.
            ms.Write(bytes, 0, bytes.Length);
            return ms;
        }
        public static void WriteByteArrayToDisk(byte[] byteArray, string filename)
        {
            // File.Create overwrites any existing file.
            using (var fs = File.Create(filename))
            {
                fs.Write(byteArray, 0, byteArray.Length);
            }
        }
        public static byte[] ReadByteArrayFromDisk(string filename, int startIndex, int length)
        {
            var byteArray = new byte[length];
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                fs.Seek(startIndex, SeekOrigin.Begin);
                int count;
                int sum = 0;
                // Read may return fewer bytes than asked for, so the loop repeats until the buffer
                // is full or the file ends. If the file ends early, the remaining bytes stay zero.
                // Once sum reaches length, Read is asked for 0 bytes, returns 0 and ends the loop.
                while ((count = fs.Read(byteArray, sum, length - sum)) > 0)
                    sum += count;  // sum is a buffer offset for next reading

            }
            return byteArray;
        }
        public static byte[] ReadFileBytes(string filename)
        {
            var filedata = new byte[0];
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // The buffer is sized from the file length at open time. The loop stops when that
                // many bytes have been read or Read returns 0.
                filedata = new byte[fs.Length];
                int bytesRead;
                int len = (int)fs.Length;
                int index = 0;
                while (len > 0 && (bytesRead = fs.Read(filedata, index, len)) > 0)
                {
                    index += bytesRead;
                    len -= bytesRead;
                }
            }
            return filedata;
        }

        /// <summary>
        /// Sets full access permissions for a given path for everyone.
        /// </summary>
        /// <param name="targetFolder"></param>
        public static void SetFullAccessPermissionsForEveryone(string targetFolder)
        {
            // The well-known world SID is translated to its local account name, so the comparison
            // below matches the names that the access rules report.
            string sid = (new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)) as NTAccount).ToString();
            DirectoryInfo dInfo = new DirectoryInfo(targetFolder);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // Existing rules for that account are removed first. The rule added below is full
            // control, inherited by subfolders and files.
            foreach (FileSystemAccessRule rule in dSecurity.GetAccessRules(true, true, typeof(NTAccount)))
            {
                if (rule.IdentityReference.Value == sid)
                    dSecurity.RemoveAccessRule(rule);
            }
            var account = new NTAccount(sid);
            dSecurity.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            // Nothing changes on disk until this call writes the edited security settings.
            dInfo.SetAccessControl(dSecurity);

        }
        #endregion

        #region --- files & folders ---

        /// <summary>
        /// Invalid chars in filenames.
        /// </summary>
        /// <returns></returns>
        public static string GetInvalidFilenameChars()
        {
            var sb = new StringBuilder();
            var chars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                // Each invalid char is followed by two spaces, giving a list fit for display.
                sb.Append(chars[i].ToString() + "  ");
            }
            return sb.ToString();
        }
        public static bool StringIsValidFilename(string filename)
        {
            // Tests file-name characters only, so a full path containing a separator counts as
            // invalid.
            if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) != -1) return false;
            return true;
        }

        /// <summary>
        /// Clean up a potentially invalid filename.
        /// From http://stackoverflow.com/questions/251891/how-to-strip-illegal-characters-before-trying-to-save-filenames
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string MakeValidFileName(string name)
        {
            string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string invalidRegStr = string.Format(@"[{0}]+", invalidChars);

            // Each run of invalid characters becomes a single underscore, so "a<>b" gives "a_b".
            return Regex.Replace(name, invalidRegStr, "_");
        }
        public static bool IsValidFileName(string name)
        {
            string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            Regex r = new Regex(string.Format("[{0}]+", invalidChars));
            if (r.IsMatch(name))
            {
                return false;
            }
            return true;
        }

        public static string GetNextAvailableIncrementOfFilename(string filename)
        {
            // Any existing -NN suffix is removed first, so numbering restarts from the base name.
            filename = FileIoHelpers.GetFilenameWithoutIncrementSuffix(filename);
            var increment = 1;
            var newName = filename;
            // The base name is returned if it is free; otherwise -01, -02 and so on are tried. For
            // "C:\x\report-03.txt" the base is "C:\x\report.txt", and if that exists,
            // "report-01.txt" is tried next. The "00" format pads to two digits; from 100 on, the
            // number has three.
            while (File.Exists(newName))
            {
                //append with increment
                newName = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "-" + increment.ToString("00") + Path.GetExtension(filename));
                increment++;
            }
            return newName;
        }

        public static string GetFilenameWithoutIncrementSuffix(string filename)
        {
            var extension = Path.GetExtension(filename);
            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(filename);

            //look for an incrememnt suffix and remove it

            int increment;
            // A suffix is a '-' third from the end of the name without its extension, followed by
            // two characters that parse as an int. "data-07.csv" becomes "data.csv"; "data-7.csv"
            // and "-07" are returned unchanged.
            if (filenameWithoutExtension.Length > 3 && filenameWithoutExtension.Substring(filenameWithoutExtension.Length - 3, 1) == "-" && int.TryParse(filenameWithoutExtension.Substring(filenameWithoutExtension.Length - 2, 2), out increment))
            {
                //then we have found a suffix, so strip it off
                filename = Path.Combine(Path.GetDirectoryName(filename), filenameWithoutExtension.Substring(0, filenameWithoutExtension.Length - 3) + extension);
            }
            return filename;
        }

        #endregion

        #region --- file io ops ---

        /// <summary>
        /// Overwrites the file. On failure it logs the error, shows a message box and returns false
        /// instead of throwing.
        /// </summary>
        public static bool SaveFile(string filename, string contents)
        {
            bool success = false;
            try
            {
                File.WriteAllText(filename, contents);
                success = true;
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show("Problem writing " + filename + Environment.NewLine + "Exception: " + ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Byte-array form of the text overload, with the same overwrite and failure handling.
        /// </summary>
        public static bool SaveFile(string filename, byte[] byteArray)
        {
            bool success = false;
            try
            {
                File.WriteAllBytes(filename, byteArray);
                success = true;
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show("Problem writing " + filename + Environment.NewLine + "Exception: " + ex.Message);
            }
            return success;
        }

        public static string ReadFile(string filename)
        {
            // Only the text is returned. A read error gives an empty string, and its message is
            // dropped.
            var ret = ReadFileEx(filename);
            //don't throw an error here
            return ret.Item2;
        }

        public static Tuple<string, string> ReadFileEx(string filename)
        {
            var error = string.Empty;
            var data = string.Empty;
            // The reader is created before the try, so a missing file or a failure to open throws
            // to the caller. Only IOExceptions raised while reading are caught, and the finally
            // block closes the reader in every case.
            StreamReader sr = new StreamReader(filename);

            try
            {
                data = sr.ReadToEnd();
            }
            catch (IOException ex)
            {
                Telemetry.TrackException(ex);
                error = ex.Message;
            }
            finally
            {
                sr.Close();
            }
            // Item1 is the error message, empty on success; Item2 is the file text.
            return Tuple.Create(error, data);
        }

        /// <summary>
        /// Delete a folder or file using the recycle bin if possible; returns yes if successful
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool DeleteUsingRecycleBin(string path)
        {
            // Returns false with no message when the path is neither an existing folder nor an
            // existing file.
            bool success = false;
            try
            {
                // Folders are checked first, so a path naming a folder is never passed to
                // DeleteFile.
                if (System.IO.Directory.Exists(path))
                {
                    FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    success = true;
                }
                else if (System.IO.File.Exists(path))
                {
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    success = true;
                }
            }
            catch (System.IO.IOException)
            {
                MessageBoxHelper.Show(Translation._("Failed to delete file.") + Environment.NewLine + Translation._("Please check whether it is being used by another process."));
            }
            catch (System.UnauthorizedAccessException)
            {
                MessageBoxHelper.Show(Translation._("Failed to delete file.") + Environment.NewLine + Translation._("Access to this file is denied."));
            }
            catch (Exception)
            {
                MessageBoxHelper.Show(Translation._("Failed to delete file."));
            }
            return success;
        }
        #endregion

        #region --- XML serialization --- 

        /// <summary>
        /// Returns XML serialized string of specified object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string SerializeToString<T>(T obj, bool skipNamespaces = false)
        {
            var writer = new StringWriter();
            var ser = new XmlSerializer(typeof(T));
            if (skipNamespaces)
            {
                var ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                // Mapping an empty prefix to an empty namespace stops the serializer writing the
                // xsi and xsd namespace declarations on the root element.
                ns.Add("", ""); // skips adding the annoying namespaces
                ser.Serialize(writer, obj, ns);
            }
            else
                ser.Serialize(writer, obj);
            return writer.ToString();
        }


        /// <summary>
        /// Returns an object of type T with the property values populated with the serialized xml object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objectData"></param>
        /// <returns></returns>
        public static T DeserializeFromString<T>(String objectData)
        {
            // The input is first passed through RemoveNonPrintableCharacters. The double cast
            // through object turns the untyped result into T.
            return (T)(object)DeserializeFromString(StringExtensions.RemoveNonPrintableCharacters(objectData), typeof(T));
        }
        /// <summary>
        /// Returns an object of the specified type T with the property values populated with the serialized xml object.
        /// Note that Deserialization does NOT call constructors. 
        /// http://stackoverflow.com/questions/1522913/xml-serialization-of-data-types-that-dont-have-parameterless-constructors
        /// </summary>
        /// <param name="objectData"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static object DeserializeFromString(string objectData, Type type)
        {
            var serializer = new XmlSerializer(type);
            object result = null;
            using (var sr = new StringReader(string.Copy(objectData)))
            {
                result = serializer.Deserialize(sr);
            }
            // For a DependencyObject, the XML is deserialized a second time after clearing, and
            // the second object is returned instead of the first. A list held as a property's
            // default value is one instance shared through static metadata. Emptying it means the
            // second pass does not start with items the first pass added to that shared list.
            var depObject = result as DependencyObject;
            if (depObject != null)
            {
                clearDependencyProperties(depObject);
                using (var sr = new StringReader(string.Copy(objectData)))
                {
                    result = serializer.Deserialize(sr);
                }
            }
            processOnDeserialize();
            return result;
        }

        /// <summary>
        /// Note that Deserialization does NOT call constructors. 
        /// http://stackoverflow.com/questions/1522913/xml-serialization-of-data-types-that-dont-have-parameterless-constructors
        /// </summary>
        public static T Deserialize<T>(Stream stream, System.ComponentModel.ProgressChangedEventHandler callback)
        {
            // The stream must also be readable, non-empty and able to report a Length, or
            // ReadProgressStream throws.
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            // Disposing the wrappers leaves the caller's stream open; the caller owns it.
            using (var prgstream = new ReadProgressStream(stream))
            {
                // The callback receives whole percentages from ReadProgressStream as the
                // serializer pulls data through the buffer.
                prgstream.ProgressChanged += callback;
                // The buffer is about one percent of the stream, capped at 4096 bytes, so smaller
                // streams report roughly once per percent. For example, 50,000 bytes gives a
                // 500-byte buffer, and 1,000,000 bytes gives 10,000, which is capped to 4096. A
                // zero length never reaches here, because an empty stream was already rejected.
                var length = (int)Math.Ceiling(stream.Length / 100.0);
                using (var bstream = new BufferedStream(prgstream, length > 4096 ? 4096 : length))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    var result = (T)serializer.Deserialize(bstream);
                    processOnDeserialize();
                    return result;
                }
            }
        }
        /// <summary>
        /// This is required BECAUSE dependency properties are static
        /// </summary>
        /// <param name="depedencyObject"></param>
        private static void clearDependencyProperties(DependencyObject depedencyObject)
        {
            // Only public static fields declared on the runtime type itself are found, since
            // FlattenHierarchy is not set. Properties registered on base classes are left alone.
            foreach (var dp in depedencyObject.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (dp.FieldType == typeof(DependencyProperty))
                {
                    var depPropertyInfo = dp.GetValue(depedencyObject) as DependencyProperty;
                    // http://stackoverflow.com/questions/8324456/collection-not-getting-reinitialized-after-serialization-deserialization
                    // http://www.codeproject.com/Articles/1007119/A-Super-Simple-Design-and-M-VM
                    var def = depPropertyInfo.DefaultMetadata.DefaultValue as System.Collections.IList;
                    if (def != null) def.Clear();

                    // ClearValue drops any local value on this instance, so it falls back to the
                    // now-emptied default.
                    depedencyObject.ClearValue(depPropertyInfo);
                }
            }
        }
        private static void processOnDeserialize()
        {
        }
        #endregion

        #region --- other ---

        /// <summary>
        /// Checks to see if a file is being used by trying to open it and set for exclusive read/write.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool IsFileInUse(string filename)
        {
            bool fileInUse = false;
            FileStream fileStream = null;

            try
            {
                // OpenOrCreate means a missing file is created empty and reported as not in use.
                // FileShare.None fails with an IOException while any other handle is open. Other
                // exceptions, such as UnauthorizedAccessException, are not caught and reach the
                // caller.
                fileStream = File.Open(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                fileInUse = true;
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }

            return fileInUse;
        }

        /// <summary>
        /// A streamlined way to search or more file extensions.
        /// </summary>
        /// <param name="rootDirectory"></param>
        /// <param name="fileExtensions"></param>
        /// <returns></returns>
        public static IEnumerable<string> FindAllFiles(string rootDirectory, params string[] fileExtensions)
        {
            // The caller's array is changed in place, so "csv" becomes ".csv". Matching is a
            // case-insensitive suffix test on each path, so ".CSV" files match too.
            for (int i = 0; i < fileExtensions.Length; i++)
            {
                if (!fileExtensions[i].StartsWith(".")) fileExtensions[i] = fileExtensions[i].Insert(0, ".");
            }

            return new DirectoryWalker(
                    rootDirectory,
                    null,
                    x => fileExtensions.Any(fileExtension => x.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase))
            );
        }
        public static IEnumerable<string> FindAllFiles(string rootDirectory, CancellationToken token = default, params string[] fileExtensions)
        {
            for (int i = 0; i < fileExtensions.Length; i++)
            {
                if (!fileExtensions[i].StartsWith(".")) fileExtensions[i] = fileExtensions[i].Insert(0, ".");
            }

            // Same as the overload above, with the token also passed to DirectoryWalker.
            return new DirectoryWalker(
                    rootDirectory,
                    null,
                    x => fileExtensions.Any(fileExtension => x.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase)), token
            );
        }

        /// <summary>
        /// Get a readout of available hard drives in a system.
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<System.IO.DriveInfo> GetAllHardDrives()
        {
            // Keeps only drives that are ready and fixed. Where is lazy, so the filter reflects
            // drive state at the time the result is enumerated.
            return DriveInfo.GetDrives().Where(item => item.IsReady && item.DriveType == DriveType.Fixed);
        }

        public static bool FileIsProbablyBinary(string filename, int sampleSize = 10240)
        {
            if (!File.Exists(filename))
                throw new ArgumentException("File path is not valid", "filePath");

            char[] buffer = new char[sampleSize];

            string sample;

            using (var stream = new StreamReader(filename))
            {
                // The sample is text decoded by StreamReader, up to sampleSize chars, not raw
                // bytes.
                var readCount = stream.Read(buffer, 0, sampleSize);
                sample = new string(buffer, 0, readCount);
            }
            // Four NUL chars in a row mark the file as binary; text without such a run, even with
            // single NULs, counts as not binary.
            var zero = "\0\0\0\0";
            if (sample.Contains(zero)) return true;
            return false;
        }

        public static bool FileIsCsvLike(string filename, char delimiter = ',', int numberOfLines = 25)
        {
            var yesCsvTest = false;
            // The binary check comes first, so a missing file throws ArgumentException from
            // FileIsProbablyBinary.
            if (!FileIsProbablyBinary(filename)) // avoid 'spliting' the entire binary file just determining IF it's csv
            {
                List<string> lines;
                // At least two lines are needed to compare column counts.
                if (ReadFirstNLinesFromTextFile(filename, numberOfLines, out lines) > 1)
                {
                    var sepString = new char[] { delimiter };
                    // Field counts per line are grouped and ordered by how many lines share each
                    // count, most common first. For example, 24 lines with 5 fields and 1 line
                    // with 1 field give [(5,24),(1,1)], which passes the test below.
                    var groups = lines.Select(l => l.Split(sepString).Length).GroupBy(c => c).Select(c => Tuple.Create(c.Key, c.Count())).OrderByDescending(tuple => tuple.Item2).ToList();
                    // A most common count above 1 means the delimiter occurs in those lines.
                    if (groups[0].Item1 > 1)
                    {
                        //if they're ALL the same number of columns
                        if (groups.Count == 1)
                        {
                            yesCsvTest = true;
                        }
                        //else if they're nearly the same number of columns, make sure they're not one off
                        else if (groups.Count == 2 && groups[1].Item2 == 1)
                        {
                            yesCsvTest = true;
                        }
                        //otherwise definitely NOT CSV
                    }
                }
            }
            return yesCsvTest;
        }

        /// <summary>
        /// Creates a folder for the temporary working set of files.
        /// </summary>
        /// <returns></returns>
        public static string GetTemporaryDirectory()
        {
            string tempFolder = Path.GetTempPath();
            // GetRandomFileName returns a name containing a dot, and removing the dot gives a
            // plain folder name. The loop draws a new name until one is unused; then the folder is
            // created and its full path returned.
            string tempDirectory = Path.Combine(tempFolder, Path.GetRandomFileName().Replace(".", ""));
            while (Directory.Exists(tempDirectory))
            {
                tempDirectory = Path.Combine(tempFolder, Path.GetRandomFileName().Replace(".", ""));
            }
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        #endregion
    }
}
