// Stand-in for OxyPlot.Wpf (the WPF views of OxyPlot), written for this project.
using System.Reflection;
using System.Windows.Markup;

[assembly: AssemblyTitle("OxyPlot.Wpf")]
[assembly: AssemblyVersion("2.0.0.0")]
[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
[assembly: XmlnsPrefix("http://oxyplot.org/wpf", "oxy")]
