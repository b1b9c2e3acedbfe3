namespace SurfaceLib.Properties
{
  using System.Runtime.CompilerServices;
  using System.CodeDom.Compiler;
  using System.Configuration;

  [CompilerGenerated]
  [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
  internal sealed class Settings : ApplicationSettingsBase
  {
    private static Settings defaultInstance = (Settings)Synchronized((SettingsBase)new Settings());

    public static Settings Default
    {
      get
      {
        return Settings.defaultInstance;
      }
    }
  }
}
