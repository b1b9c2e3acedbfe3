using System;
using System.IO;
using System.Linq;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using NGettext;
using NGettext.Wpf;

namespace GradeDesign
{
    /// <summary>
    /// The program's start: what the main control expects of its host is set before the main
    /// window (and with it the control) is created.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The unlock check validates codes against this name; the version and build time come
            // from this assembly.
            Telemetry.ApplicationName = SolroraSoftwareNames.SOLRORADesign1;

            // Messages stay untranslated unless a catalog for the current UI culture ships in
            // Locale\<culture>\LC_MESSAGES\GradeDesign.mo beside the exe.
            Translation.Catalog = new Catalog("GradeDesign", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Locale"));

            // The first command-line argument, if any, is the project file to open.
            var window = new MainWindow(e.Args.FirstOrDefault());
            MainWindow = window;
            window.Show();
        }
    }
}
