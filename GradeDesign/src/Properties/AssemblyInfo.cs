using System.Reflection;
using System.Runtime.InteropServices;

// The version is what the program reports as its software version (Telemetry.SoftwareVersion).
[assembly: AssemblyTitle("GradeDesign")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: ComVisible(false)]
