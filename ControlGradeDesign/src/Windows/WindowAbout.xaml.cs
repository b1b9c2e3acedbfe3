/*
 * Shows an about window with the entry assembly's version and the contents of Licenses.txt, which
 * are exposed through the LicenseTexts dependency property for binding; if the file cannot be
 * read, a fixed error message is shown instead.
 */
using CommonLib.HelperCode;
using System;
using System.Reflection;
using System.Windows;

namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// WindowAbout.xaml の相互作用ロジック
    /// </summary>
    public partial class WindowAbout
    {
        #region Constructors

        /// <summary>
        /// デフォルトのコンストラクタです。
        /// </summary>
        public WindowAbout()
        {
            InitializeComponent();
            
            // バージョンを表示します。
            textVersion.Text = "Version: " + AssemblyInfoHelper.AssemblyVersionRemote(Assembly.GetEntryAssembly());

            // Licenses.txt is a relative path, so it is resolved against the current working
            // directory; any read failure, such as a missing file or denied access, falls back to
            // the message below instead of stopping the window from opening.
            try
            {
                LicenseTexts = System.IO.File.ReadAllText("Licenses.txt");
            }
            catch (Exception)
            {
                LicenseTexts = "Error loading Licenses.txt";
            }
        }

        #endregion Constructors

        #region DependencyProperty

        /// <summary>
        /// ライセンステキストを表す依存関係プロパティーです。
        /// </summary>
        public static readonly DependencyProperty LicenseTextsProperty =
            DependencyProperty.Register("LicenseTexts", typeof(string), typeof(WindowAbout),
                new PropertyMetadata(null));

        public string LicenseTexts
        {
            get { return (string)GetValue(LicenseTextsProperty); }
            set { SetValue(LicenseTextsProperty, value); }
        }

        #endregion DependencyProperty
    }
}
