namespace SurfaceLib.Properties
{
  using System.ComponentModel;
  using System.Runtime.CompilerServices;
  using System.CodeDom.Compiler;
  using System.Diagnostics;
  using System.Globalization;
  using System.Resources;

  [CompilerGenerated]
  [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
  [DebuggerNonUserCode]
  internal class Resources
  {
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal Resources()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
      get
      {
        if (SurfaceLib.Properties.Resources.resourceMan == null)
          SurfaceLib.Properties.Resources.resourceMan = new ResourceManager("SurfaceLib.Properties.Resources", typeof(SurfaceLib.Properties.Resources).Assembly);
        return SurfaceLib.Properties.Resources.resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
      get
      {
        return SurfaceLib.Properties.Resources.resourceCulture;
      }
      set
      {
        SurfaceLib.Properties.Resources.resourceCulture = value;
      }
    }
  }
}
