/*
 * Collects a user's error report or feedback, bundles the project file, settings, logs and a
 * metadata letter into a zip, and posts it over HTTP to a fixed endpoint while showing upload
 * progress. The constructor chooses error mode or feedback mode from the error text, and starts
 * background logging of any exception it is given. The report button validates the input, then on
 * a worker task gathers files through getFilesForUpload, appends the makeBody text to the letter,
 * zips everything and uploads it, while progressTracker polls the zip stream alongside. The static
 * flags IsOpen and IsUploadingReport are shared by all instances to block concurrent sends, and
 * closing the window deletes leftover zip files.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using Microsoft.ApplicationInsights.DataContracts;
using NGettext.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using Ionic.Zip;
using System.ComponentModel;
using GradeDesignProjectVariables;

namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// エラーレポートおよびサポートのレポートを送信するウインドウです。
    /// </summary>
    public partial class WindowReport
    {
        #region Fields

        /// <summary>
        /// Win32 style index and bit flags passed to GetWindowLong and SetWindowLong in
        /// OnSourceInitialized.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0X00010000;
        private const int WS_MINIMIZEBOX = 0X00020000;
        /// <summary>
        /// Backs IsOpen; because it is static, it reflects the most recent Loaded or Closed event
        /// of any report window.
        /// </summary>
        private static bool _isOpen = false;
        /// <summary>
        /// Serves as the lock object that serializes the background log writes in writeErrorLog.
        /// </summary>
        private static readonly ConcurrentQueue<Exception> LOGCACHE = new ConcurrentQueue<Exception>();
        private static ProjectVariables _projectVar;
        /// <summary>
        /// Holds the three-question template built by InitErrorDetailMsg; the builder is appended
        /// to, not reset, each time that method runs.
        /// </summary>
        private readonly StringBuilder _originalReportMessage = new StringBuilder();
        /// <summary>
        /// Busy indicator texts: the first is shown while zipping and uploading, the second once
        /// progressTracker sees the stream fully read on its second pass.
        /// </summary>
        private readonly string _busyIndicationText1 = "Sending...";
        private readonly string _busyIndicationText2 = "Processing...";
        // アドレス
        private readonly string _address = "https://www.solrora.example/dealer/actions/ReportError.ashx";

        #endregion Fields

        #region Constructors

        /// <summary>
        /// デフォルトのコンストラクタです。
        /// </summary>
        /// <param name="errorText">エラー文.</param>
        public WindowReport(string errorText, Exception exception, string titleText)
        {
            InitializeComponent();

            // プロパティーを保存します。
            ErrorText = errorText;
            TitleText = titleText;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Closing += windowReport_Closing;

            // An empty error text opens the window for feedback instead of for a crash: the error
            // pane, splitter and copy button are collapsed, the prompt is replaced, and the use is
            // tracked as a Help report.
            if (String.IsNullOrEmpty(errorText))
            {
                rowDefinitionErrorInfo.Height = GridLength.Auto;
                gridSplitterErrorInfo.Visibility = Visibility.Collapsed;
                lblErrorInfo.Visibility = Visibility.Collapsed;
                tboxErrorInfo.Visibility = Visibility.Collapsed;
                buttonCopy.Visibility = Visibility.Collapsed;
                lblSecond.Content = "Bug reports, feature requests?";
                ErrorDetail = "* Use this space to suggest improvements, or to describe problems you are having." + Environment.NewLine;

                CommonLib.Telemetry.TrackFunctionUsage("Help", "Report");
            }
            else
            {
                // Init the error detail message.
                InitErrorDetailMsg();
            }

            // Logging runs on a background task, so the constructor does not wait for the log file
            // write.
            if (exception != null)
            {
                writeErrorLog(exception);
            }

            // Handlers are attached last; Loaded sets IsOpen and the data context, and Closed
            // clears IsOpen.
            Loaded += windowReport_Loaded;
            Closed += windowReport_Closed;
        }

        #endregion Constructors

        #region Events

        // logic for windows loaded
        private void windowReport_Loaded(object sender, RoutedEventArgs e)
        {
            // アクティブなプロパティーを設定します。
            IsOpen = true;

            // データソースを指定します。
            DataContext = this;

            // Sends the error text to telemetry each time the window loads, including the empty
            // text of feedback mode.
            Telemetry.Info("Bozo error", new[] { "ErrorText", ErrorText });

            // Prefills name and email from telemetry custom properties; reportValidationCheck
            // still rejects blank values.
            tboxUserName.Text = CommonLib.Telemetry.getCustomProperty("User's Name");
            tboxUserMail.Text = CommonLib.Telemetry.getCustomProperty("User's Email");
            tbxErrorDetail.Focus();
        }

        /// <summary>
        /// Deletes leftover zip archives in the settings folder whenever the window closes, whether
        /// or not a report was sent.
        /// </summary>
        private void windowReport_Closing(object sender, CancelEventArgs e)
        {
            CleanFiles();
        }

        private void windowReport_Closed(object sender, EventArgs e)
        {
            // アクティブではないプロパティーを設定します。
            _isOpen = false;
        }

        /// <summary>
        /// Appends the exception to a per-executable log file on a thread-pool task.
        /// Monitor.TryEnter does not wait, so a call that arrives while another write holds the
        /// lock skips both the telemetry call and the file write.
        /// </summary>
        private void writeErrorLog(Exception exception)
        {
            // MEMO : すべての例外を扱います。
            Task.Run(() =>
            {
                // ロックします。
                if (Monitor.TryEnter(LOGCACHE))
                {
                    try
                    {
                        CommonLib.Telemetry.TrackException(exception);

                        // MEMO : StackTraceは詳細な情報が表示できないので、トレースしません。よってInnerExceptionがnullでないならそれを代わりに使います。
                        var ex = exception as ThreadAbortException;

                        // Replaces a ThreadAbortException with its inner exception when it has
                        // one, so the log shows the underlying error.
                        if (ex?.InnerException != null)
                        {
                            exception = ex.InnerException;
                        }

                        // MEMO : AggregateExceptionに含まれる最初のExceptionを利用します。StackTraceは詳細な情報が表示できないので、トレースしません。
                        var aggregateException = exception as AggregateException;

                        // For an AggregateException only its InnerException, the first inner one,
                        // is logged; this runs after the thread abort step, so an aggregate
                        // wrapped in a thread abort is unwrapped as well.
                        if (aggregateException?.InnerException != null)
                        {
                            exception = aggregateException.InnerException;
                        }

                        // IO and access errors are retried up to five times with a one-second
                        // pause, giving at most six attempts; any other exception ends the loop
                        // without writing.
                        var retryCount = 0;
                        var retryLimit = 5;
                        while (true)
                        {
                            try
                            {
                                // Each entry starts with a banner holding the UTC time in
                                // yyyy-MM-dd_HH:mm:ss form, then the title and version when an
                                // entry assembly exists, then the full exception text.
                                var date = System.Environment.NewLine + "=============" + System.Environment.NewLine + DateTime.UtcNow.ToString("yyyy-MM-dd_HH:mm:ss") + " UTC" + Environment.NewLine + "=============" + Environment.NewLine;
                                if (Assembly.GetEntryAssembly() != null)
                                {
                                    date += GlobalProperties.Instance.Title + " :: v" + AssemblyInfoHelper.AssemblyVersionRemote(Assembly.GetEntryAssembly()).ToString() + Environment.NewLine;
                                }
                                date += exception.ToString();
                                // The file name is the executable's name without extension plus "
                                // UnhandledException.log" in ErrorLogsPath; getFilesForUpload
                                // later picks it up along with the other *.log files there.
                                File.AppendAllText($"{Path.Combine(GlobalProperties.Instance.ErrorLogsPath, Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName))} UnhandledException.log", date);
                                break;
                            }
                            catch (Exception e)
                            {
                                // ファイルにアクセス出来ない場合にリトライします。
                                if (e is IOException || e is UnauthorizedAccessException)
                                {
                                    // MEMO : バッチを動かしている最中にここに来て、アクセス出来ない場合があります。
                                    retryCount++;
                                    if (retryCount > retryLimit)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // ロックを解除します。
                        Monitor.Exit(LOGCACHE);
                    }
                }
            });
        }

        /// <summary>
        /// The window handle exists only after the base call, so the style change must follow it;
        /// clearing WS_MINIMIZEBOX removes the minimize button and keeps every other style bit.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // 最小化ボタンを隠す。
            var hwnd = new WindowInteropHelper(this).Handle;
            var value = GetWindowLong(hwnd, GWL_STYLE);

            SetWindowLong(hwnd, GWL_STYLE, value & ~WS_MINIMIZEBOX);
        }

        #endregion Events

        #region Properties

        /// <summary>
        /// アクティブかどうかを表す値を取得または設定します。
        /// </summary>
        public static bool IsOpen {
            // Written only inside this class: true on Loaded, false on Closed or after a
            // successful send.
            get { return _isOpen; }
            private set { _isOpen = value; }
        }

        /// <summary>
        /// A static guard shared by every instance so that only one upload runs at a time;
        /// buttonReport_Click sets it and clears it on each way out, including both catch blocks.
        /// </summary>
        public static bool IsUploadingReport { get; set; } = false;

        /// <summary>
        /// Static project state that getFilesForUpload reads to find the project file and, when no
        /// path exists yet, to attempt a background save; null means no project is attached.
        /// </summary>
        public static ProjectVariables ProjectVar { get { return _projectVar; } set { _projectVar = value; } }

        /// <summary>
        /// Drives the busy indicator; its Start, CancellationToken and Cancel members tie the
        /// upload to the Cancel button.
        /// </summary>
        public BusyStatus BusyIndicationStatus
        {
            get { return (BusyStatus)GetValue(BusyIndicationStatusProperty); }
            set { SetValue(BusyIndicationStatusProperty, value); }
        }

        public static readonly DependencyProperty BusyIndicationStatusProperty =
            DependencyProperty.Register("BusyIndicationStatus", typeof(BusyStatus), typeof(WindowReport),
                new FrameworkPropertyMetadata(new BusyStatus()));

        #endregion Properties

        #region Methods

        // Init the error detail message.
        public void InitErrorDetailMsg()
        {
            // Template placed in the detail box in error mode; the user answers inline, and the
            // whole text becomes the description sent with the report.
            _originalReportMessage.AppendLine("For best results you should answer the 3 following questions:");
            _originalReportMessage.AppendLine("Q1: In plain terms, what happened?");
            _originalReportMessage.AppendLine("Answer: ");
            _originalReportMessage.AppendLine("Q2: Is this a 'one off' problem or can you make it happen at will?");
            _originalReportMessage.AppendLine("Answer: ");
            _originalReportMessage.AppendLine("Q3: What are the *exact* steps needed to reproduce this error?");
            _originalReportMessage.AppendLine("Answer: ");
            _originalReportMessage.AppendLine("* Always remember. Programmers are bozos. For best results explain the issue like you would to a two year old");

            ErrorDetail = _originalReportMessage.ToString();
        }

        #endregion Methods

        #region DependencyProperty

        /// <summary>
        /// ライセンステキストを表す依存関係プロパティーです。
        /// </summary>
        public static readonly DependencyProperty LicenseTextsProperty =
            DependencyProperty.Register("LicenseTexts", typeof(string), typeof(WindowReport),
                new PropertyMetadata(null));

        public string LicenseTexts
        {
            get { return (string)GetValue(LicenseTextsProperty); }
            set { SetValue(LicenseTextsProperty, value); }
        }

        /// <summary>
        /// エラー文を表す依存関係プロパティーです。
        /// </summary>
        public static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register("ErrorText", typeof(string), typeof(WindowReport),
                new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// エラー文を取得または設定します。
        /// </summary>
        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        /// <summary>
        /// User-editable description, preset by the constructor and read once on the UI thread when
        /// the report is sent.
        /// </summary>
        public static readonly DependencyProperty ErrorDetailProperty =
            DependencyProperty.Register("ErrorDetail", typeof(string), typeof(WindowReport),
                new UIPropertyMetadata(string.Empty));

        public string ErrorDetail
        {
            get { return (string)GetValue(ErrorDetailProperty); }
            set { SetValue(ErrorDetailProperty, value); }
        }

        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies only the raw error text, not the user's description.
            Clipboard.SetDataObject(ErrorText);
        }

        /// <summary>
        /// Builds the list of paths to zip: the newest project file, the settings and cache files,
        /// every top-level *.log in the error log folder, and finally LastLetter.txt, which records
        /// what was added or skipped. Each step has its own try/catch, so a failure is recorded in
        /// telemetry (and, except for the letter step, in the letter) and the remaining steps still
        /// run.
        /// </summary>
        public static List<string> getFilesForUpload()
        {
            // Create a StringBuilder to store the lines
            StringBuilder fileInformation = new StringBuilder();
            fileInformation.AppendLine("======== File list ========");


            // Set a maximum size for the zip, 50MB
            long fileMaxsize = 50000000;
            List<string> fileList = new List<string>();
            long fileSize = 0;
            // A file is kept only if the running total stays strictly below the cap. With
            // 49,000,000 bytes already listed, a 1,000,000-byte file is refused because the sum
            // equals 50,000,000, while a 999,999-byte file is accepted. Refused or missing files
            // are only noted in the letter.
            void addFileInList(FileInfo file)
            {
                if(!file.Exists)
                {
                    fileInformation.AppendLine($"file doesn't exist {file.Name}");
                    return;
                }
                if (fileMaxsize > (fileSize + file.Length))
                {
                    fileList.Add(file.FullName);
                    fileSize += file.Length;
                    fileInformation.AppendLine($"added {file.Name} {file.Length}");
                    return;
                }
                fileInformation.AppendLine($"failed to add {file.Name} {file.Length}");
            }

            try
            {
                // When neither a saved path nor an autosave path exists, a background save is
                // attempted so there may be a file to attach; the test below checks both paths
                // again after this attempt.
                if (ProjectVar != null && (ProjectVar.Filename == null && ProjectVar.AutosaveFilename == null))
                {
                    // Try to be sure the project is saved. But can take a long time.
                    try
                    {
                        ProjectVar.doBackgroundSave();
                    }
                    catch (Exception ex)
                    {
                        fileInformation.AppendLine($"Failed to save project");
                        Telemetry.TrackTrace($"Failed to save project", SeverityLevel.Information);
                        Telemetry.TrackException(ex);
                    }
                }

                if (ProjectVar == null || (ProjectVar.Filename == null && ProjectVar.AutosaveFilename == null))
                {
                    fileInformation.AppendLine("Project file is not selected.");
                }
                else if (ProjectVar.Filename != null || ProjectVar.AutosaveFilename != null)
                {
                    // MEMO : 最新のファイルだけを送進出来るようにします。
                    FileInfo file;
                    FileInfo autosaveFile;
                    // Null or empty paths become null, so that only real candidates are compared.
                    file = string.IsNullOrEmpty(ProjectVar.Filename) ? null : new FileInfo(ProjectVar.Filename);
                    autosaveFile = string.IsNullOrEmpty(ProjectVar.AutosaveFilename) ? null : new FileInfo(ProjectVar.AutosaveFilename);

                    if (file != null && autosaveFile != null)
                    {
                        // When both exist, the one with the later LastWriteTime wins; on a tie the
                        // saved file is chosen.
                        addFileInList(file.LastWriteTime >= autosaveFile.LastWriteTime ? file : autosaveFile);
                    }
                    else if (file != null)
                    {
                        addFileInList(file);
                    }
                    else if (autosaveFile != null)
                    {
                        addFileInList(autosaveFile);
                    }
                }
                else
                {
                    fileInformation.AppendLine("Project file is not selected.");
                }
            }
            catch (Exception e)
            {
                fileInformation.AppendLine($"Failed to add a project file");
                Telemetry.TrackTrace($"Failed to add a project file", SeverityLevel.Information);
                Telemetry.TrackException(e);
            }

            try
            {
                // add these config files
                var fileConfigSettings = new FileInfo(Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "Settings.xml"));
                // Settings.xml and the cache file are added only if present, so a missing one
                // leaves no "doesn't exist" line in the letter.
                if (File.Exists(fileConfigSettings.FullName))
                {
                    addFileInList(fileConfigSettings);
                }

                var fileConfigSetting = new FileInfo(CacheUtil.CacheFileLocation);
                if (File.Exists(fileConfigSetting.FullName))
                {
                    addFileInList(fileConfigSetting);
                }
            }
            catch (Exception e)
            {
                fileInformation.AppendLine($"Failed to add a config file");

                Telemetry.TrackTrace($"Failed to add a config file", SeverityLevel.Information);
                Telemetry.TrackException(e);
            }

            // Get the app logs.
            DirectoryInfo dirLog = new DirectoryInfo(GlobalProperties.Instance.ErrorLogsPath);

            try
            {
                // Only the top level of the log folder is scanned; logs are added in GetFiles
                // order, and after the cap refuses one, later smaller files can still fit.
                foreach (var file in dirLog.GetFiles("*.log", SearchOption.TopDirectoryOnly))
                {
                    addFileInList(file);
                }
            }
            catch (Exception e)
            {
                fileInformation.AppendLine($"Failed to add a Error Log File");
                Telemetry.TrackTrace($"Failed to add a Error Log File", SeverityLevel.Information);
                Telemetry.TrackException(e);
            }

            try
            {
                // add metadata
                string lastMessageFile = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "LastLetter.txt");
                // The letter is recreated empty on each call, so it holds only this run's file
                // list; buttonReport_Click later appends the report body to the same file.
                FileHelpers.GrantAccess(lastMessageFile, WellKnownSidType.AuthenticatedUserSid);

                File.Delete(lastMessageFile);
                File.Create(lastMessageFile).Dispose();
                var fileLetter = new FileInfo(lastMessageFile);
                using (StreamWriter writer = new StreamWriter(lastMessageFile, true))
                {
                    writer.WriteLine(fileInformation.ToString());
                }
                FileHelpers.GrantAccess(lastMessageFile, WellKnownSidType.AuthenticatedUserSid);
                // Added after the size-checked files and not counted toward the cap.
                fileList.Add(lastMessageFile);
            }
            catch (Exception e)
            {
                Telemetry.TrackTrace("Failed to make Body message.", SeverityLevel.Information);
                Telemetry.TrackException(e);
            }

            return fileList;
        }

        /// <summary>
        /// Checks in this order: the endpoint host is reachable, the name is not blank, the email
        /// is not blank, and the email contains "@" followed by a non-whitespace character. The
        /// first failure shows a message, focuses the field when there is one, and returns false.
        /// </summary>
        public bool reportValidationCheck()
        {
            if (!WebHelpers.CanReachWebSite(new Uri(_address).DnsSafeHost))
            {
                MessageBox.Show("Failed to connect to the Internet." + Environment.NewLine + "Please check your Internet connection.");
                return false;
            }

            if (tboxUserName.Text.Trim() == "")
            {
                MessageBox.Show("Type your Name.");
                tboxUserName.Focus();
                return false;
            }

            if (tboxUserMail.Text.Trim() == "")
            {
                MessageBox.Show("Type your Email.");
                tboxUserMail.Focus();
                return false;
            }

            // Only a minimal shape check: "a@b" passes, while "ab@" and "a@ b" fail.
            if (!Regex.IsMatch(tboxUserMail.Text.Trim(), @"@[^\s]", RegexOptions.IgnoreCase))
            {
                MessageBox.Show("Type valid email address.");
                tboxUserMail.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Assembles the plain-text body appended to LastLetter.txt: the typed and telemetry-stored
        /// contact details, the application version, OS and CLR details, and the user's
        /// description, followed by a "User report" marker or by the error text when it is
        /// non-empty.
        /// </summary>
        private static string makeBody(string name, string email, string errorDetail, string errorText)
        {
            StringBuilder sbBody = new StringBuilder();
            OperatingSystem os = Environment.OSVersion;

            sbBody.AppendLine("User Name: " + name);
            sbBody.AppendLine("User Email: " + email);
            sbBody.AppendLine("UserInfo(Name): " + CommonLib.Telemetry.getCustomProperty("User's Name"));
            sbBody.AppendLine("UserInfo(Email): " + CommonLib.Telemetry.getCustomProperty("User's Email"));
            sbBody.AppendLine("====");
            sbBody.AppendLine("Application Version: " + ExportControlFileModel.GetVersionForDisplay(null));
            sbBody.AppendLine("====");
            sbBody.AppendLine("OS");
            sbBody.AppendLine("====");
            sbBody.AppendLine(CommonLib.HelperCode.SystemHelpers.OsProfile.OSName());
            sbBody.AppendLine($"Platform: {os.Platform.ToString()}");
            sbBody.AppendLine($"ServicePack: {os.ServicePack}");
            sbBody.AppendLine($"OS Version: {os.Version.ToString()}");
            sbBody.AppendLine($"CLR Version: {Environment.Version.ToString()}");
            sbBody.AppendLine("==========");
            sbBody.AppendLine("Users description of error");
            sbBody.AppendLine("==========");
            sbBody.AppendLine(errorDetail);

            if (string.IsNullOrEmpty(errorText))
            {
                sbBody.AppendLine("User report");
            }
            else
            {

                sbBody.AppendLine("=========");
                sbBody.AppendLine("Error text");
                sbBody.AppendLine("=========");
                sbBody.AppendLine(errorText);
            }
            return sbBody.ToString();
        }

        /// <summary>
        /// CreateDirectory returns the existing folder or creates it, so the listing below works
        /// even when the folder is missing; each top-level .zip there is deleted, and any that
        /// cannot be deleted are silently left.
        /// </summary>
        public void CleanFiles()
        {
            var dircleanup = Directory.CreateDirectory(GlobalProperties.Instance.GlobalSettingsPath);
            var filesCleanup = dircleanup.GetFiles("*.zip", SearchOption.TopDirectoryOnly);
            foreach (var file in filesCleanup)
            {
                if (File.Exists(file.FullName))
                {
                    try
                    {
                        FileHelpers.GrantAccess(file.FullName, WellKnownSidType.AuthenticatedUserSid);
                        File.Delete(file.FullName);
                    }
                    catch { }
                }
            }
        }

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TitleText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register("TitleText", typeof(string), typeof(WindowReport), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Win32 entry points used only by OnSourceInitialized to read and rewrite the window
        /// style.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        /// <summary>
        /// Validates the input, then on a worker task builds the zip, writes the report body and
        /// posts the zip with the details in the query string; on success the window closes and a
        /// confirmation appears.
        /// </summary>
        private async void buttonReport_Click(object sender, RoutedEventArgs e)
        {
            // Another window or a second click may already be uploading; this check stops a
            // concurrent send.
            if (IsUploadingReport)
            {
                MessageBoxHelper.Show(NGettext.Wpf.Translation._("Report is being sent"));
                return;
            }
            try
            {
                IsUploadingReport = true;
                if(!reportValidationCheck())
                {
                    IsUploadingReport = false;
                    return;
                }

                using (BusyIndicationStatus.Start(_busyIndicationText1))
                {
                    var canceller = BusyIndicationStatus.CancellationToken;
                    canceller.ThrowIfCancellationRequested();
                    
                    // Control values and dependency properties are read here on the UI thread
                    // because the worker task below must not touch them.
                    var userName = tboxUserName.Text.Trim();
                    var userEmail = tboxUserMail.Text.Trim();
                    var errorDetail = ErrorDetail;
                    var errorText = ErrorText;

                    await Task.Run(async () => //important: don't use ConfigureAwait(false) as Close kills current task
                    {
                        // ストリーム
                        string zipFileLocation = Path.Combine(CommonLib.HelperCode.GlobalProperties.Instance.GlobalSettingsPath, "UploadFiles_" + DateTime.UtcNow.ToString("yyyy-MM-dd-hhmmss") + ".zip");
                        File.Create(zipFileLocation).Dispose();
                        canceller.ThrowIfCancellationRequested();

                        int filenumber = 0;
                        double zipFileSize = 0;
                        List<string> fileList;
                        // Zip the file.
                        using (ZipFile zip = new ZipFile())
                        {
                            fileList = getFilesForUpload();

                            canceller.ThrowIfCancellationRequested();
                            // Appends the report body after the file list that getFilesForUpload
                            // has just written, so the zipped letter carries both.
                            using (StreamWriter writer = new StreamWriter(Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "LastLetter.txt"), true))
                            {
                                writer.WriteLine(makeBody(userName, userEmail, errorDetail, errorText));
                            }
                            foreach (var file in fileList)
                            {
                                canceller.ThrowIfCancellationRequested();
                                FileInfo fileInfo = new FileInfo(file);
                                // Zero-length files are left out, and filenumber counts only the
                                // files actually zipped; the empty directory name places every
                                // file at the root of the zip.
                                if(fileInfo.Length > 0)
                                {
                                    zip.AddFile(file, "");
                                    filenumber++;
                                }
                            }

                            canceller.ThrowIfCancellationRequested();
                            zip.Save(zipFileLocation);
                        }

                        canceller.ThrowIfCancellationRequested();
                        var fileToUploadInfo = new FileInfo(zipFileLocation);
                        zipFileSize = fileToUploadInfo.Length;

                        canceller.ThrowIfCancellationRequested();
                        // HTTPクライアントを生成します。
                        using (var client = new HttpClient())
                        {
                            canceller.ThrowIfCancellationRequested();
                            var version = "\n\nApplication Version : " + (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())?.GetName()?.Version?.ToString();
                            // File count and zip size in bytes are added to the description in the
                            // query text.
                            var reportInfoStr = $"\nFile count : {filenumber.ToString()}\nZipFile size : {zipFileSize.ToString()}";

                            // 送信するテキストを作ります。
                            var param = "?reportText=" + Uri.EscapeDataString(errorDetail + version + reportInfoStr);

                            // URLで利用出来る文字数を超える場合は添付ファイルを見て貰う事にします
                            if (param.Length > 1500)
                            {
                                param = "?reportText=Please check the attached file";
                            }

                            // 送信元アドレスを追加します
                            param += "&from=" + Uri.EscapeDataString(userEmail);

                            // 送信者の名前を追加します
                            param += "&name=" + Uri.EscapeDataString(userName);

                            // ソフトウェア名を追加します
                            param += "&softwareName=" + Uri.EscapeDataString(CommonLib.HelperCode.GlobalProperties.Instance.Title);

                            // Only an exactly empty errorText is classed as a user report here.
                            param += "&reportType=" + Uri.EscapeDataString(errorText == "" ? "User Report" : "Error Report");

                            // URLを作ります。
                            var uri = new Uri(_address + param);

                            // 送信したいファイルを添付します。
                            canceller.ThrowIfCancellationRequested();
                            // The same FileStream is handed to progressTracker, which reads its
                            // Position to estimate progress.
                            var fileToUpload = fileToUploadInfo.OpenRead();
                            var fsContent = new StreamContent(fileToUpload);
                            fsContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/zip");

                            /* レポートファイル名を分かりやすくしたいのでzipFileLocationから名前を引っ張てくるようにした
                             誤字ではありません
                             */
                            var diagnostics = fileToUploadInfo.Name;

                            // MIME-Multipartの本体
                            var multipartContent =
                                new MultipartFormDataContent
                                {
                                    {fsContent, "diagnostics", diagnostics }
                                };
                            

                            var postRequest = new HttpRequestMessage
                            {
                                Method = HttpMethod.Post,
                                Content = multipartContent,
                                RequestUri = uri
                            };

                            // Captured by the lambda and passed by ref, so setting it to false in
                            // finally is seen by progressTracker on its next poll, which ends its
                            // loop.
                            var uploadActive = true;
                            try
                            {
                                // アップロードの進捗状況を表示します。
                                new Task(() => progressTracker(fileToUpload, ref uploadActive, canceller), canceller).Start();

                                // アップロードします。
                                var response = await client.SendAsync(postRequest, canceller);
                                // A non-success status throws HttpRequestException, which falls
                                // into the general catch below and shows the failure message.
                                response.EnsureSuccessStatusCode();
                            }
                            finally
                            {
                                // アップロードの進捗状況の表示を閉じます。
                                uploadActive = false;
                            }

                            // Cleared before closing, so another report can start sending while
                            // the confirmation is shown.
                            IsUploadingReport = false;
                            // このウインドウを閉じます。
                            if (IsOpen)
                            {
                                DispatcherHelper.RunOnUI(Close); // 呼べない場合は他からブロックされているという事で、レポート送信完了を表示したらもう送れます。
                                IsOpen = false;
                            }

                            MessageBoxHelper.Show("The report has been sent! :-)");
                        }
                    });
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is InvalidOperationException)
            {
                // OperationCanceledException and InvalidOperationException end quietly with only
                // the flag reset; cancellation from the Cancel button takes this path.
                IsUploadingReport = false;
            }
            catch (Exception ex)
            {
                IsUploadingReport = false;
                Telemetry.TrackException(ex);
                // The failure message is shown only while the window is still open.
                if (IsOpen)
                {
                    var text = "Failed to send report" + ". " +
						      "Please try again or copy the error to the clipboard and email us directly at support@solrora.example.";
                    Xceed.Wpf.Toolkit.MessageBox.Show(this, text);
                }
            }
        }

        /// <summary>
        /// Polls the upload stream every 200 ms and pushes a rising percentage to the busy
        /// indicator through the UI dispatcher. A drop in Position marks a second pass over the
        /// stream: before it, progress maps to 0–10, and after it, to 10–90. With a total of 1000,
        /// position 500 on the first pass shows 5% and on the second pass 50%; position 1000 on the
        /// second pass shows 90, with the second status text and no percentage.
        /// </summary>
        private void progressTracker(FileStream streamToTrack, ref bool active, CancellationToken canceller)
        {
            var hitAlmostFinished = false;
            long lastPosition = -1;
            double lastProgress = -1;
            var total = streamToTrack.Length;
            while (active && !canceller.IsCancellationRequested)
            {
                var position = streamToTrack.Position;
                if (!hitAlmostFinished && position < lastPosition)
                {
                    hitAlmostFinished = true;
                }
                var rate = position / (double)total;
                var progress = (int)(!hitAlmostFinished ? rate * 10 : 10 + rate * 80);
                // Updates only when the integer value rises, so the bar never moves backwards and
                // repeated values cause no dispatcher calls.
                if (progress > lastProgress)
                {
                    var doneUploading = hitAlmostFinished && position == total;
                    var status = doneUploading ? _busyIndicationText2 : _busyIndicationText1;
                    DispatcherHelper.RunOnUI(() =>
                    {
                        BusyIndicationStatus.BusyIndicatorProgressValue = progress;
                        if (doneUploading)
                        {
                            BusyIndicationStatus.BusyIndicatorText = status;
                        }
                        else
                        {
                            BusyIndicationStatus.BusyIndicatorText = $"{status} {progress}%";
                        }
                    });
                    lastProgress = progress;
                }
                lastPosition = position;
                // The loop ends once active turns false or the token is cancelled.
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Cancels any running upload through the busy status token, then closes the window; the
        /// close raises Closing, which runs CleanFiles.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            BusyIndicationStatus.Cancel();
            Close();
        }

        #endregion DependencyProperty
    }
}
