using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace WpfDemo.Properties
{
  [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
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
        if (WpfDemo.Properties.Resources.resourceMan == null)
          WpfDemo.Properties.Resources.resourceMan = new ResourceManager("WpfDemo.Properties.Resources", typeof (WpfDemo.Properties.Resources).Assembly);
        return WpfDemo.Properties.Resources.resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
      get
      {
        return WpfDemo.Properties.Resources.resourceCulture;
      }
      set
      {
        WpfDemo.Properties.Resources.resourceCulture = value;
      }
    }
  }
}
