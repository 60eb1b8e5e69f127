namespace Obrotro.RemotePC.Service {
  using System.Diagnostics;
  using System.Resources;

  [DebuggerNonUserCode()]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  internal class Strings {
    private static global::System.Resources.ResourceManager resourceMan;
    private static global::System.Globalization.CultureInfo resourceCulture;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Strings() {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
      get {
        if (object.ReferenceEquals(resourceMan, null)) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Obrotro.RemotePC.Service.Strings", typeof(Strings).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }

    internal static string DupeElement {
      get {
        return ResourceManager.GetString("DupeElement", resourceCulture);
      }
    }
    internal static string Ended {
      get {
        return ResourceManager.GetString("Ended", resourceCulture);
      }
    }
    internal static string InvalidMachineOU {
      get {
        return ResourceManager.GetString("InvalidMachineOU", resourceCulture);
      }
    }
    internal static string InvalidUserSecurityGroup {
      get {
        return ResourceManager.GetString("InvalidUserSecurityGroup", resourceCulture);
      }
    }
    internal static string InvalidValue {
      get {
        return ResourceManager.GetString("InvalidValue", resourceCulture);
      }
    }
    internal static string InvalidXml {
      get {
        return ResourceManager.GetString("InvalidXml", resourceCulture);
      }
    }
    internal static string MissingElement {
      get {
        return ResourceManager.GetString("MissingElement", resourceCulture);
      }
    }
    internal static string Monitoring {
      get {
        return ResourceManager.GetString("Monitoring", resourceCulture);
      }
    }
    internal static string NotConfigured {
      get {
        return ResourceManager.GetString("NotConfigured", resourceCulture);
      }
    }
    internal static string NotFound {
      get {
        return ResourceManager.GetString("NotFound", resourceCulture);
      }
    }
    internal static string ScriptInvalid {
      get {
        return ResourceManager.GetString("ScriptInvalid", resourceCulture);
      }
    }
    internal static string ScriptMissing {
      get {
        return ResourceManager.GetString("ScriptMissing", resourceCulture);
      }
    }
    internal static string ScriptModified {
      get {
        return ResourceManager.GetString("ScriptModified", resourceCulture);
      }
    }
    internal static string Started {
      get {
        return ResourceManager.GetString("Started", resourceCulture);
      }
    }
    internal static string TimerOutOfRange {
      get {
        return ResourceManager.GetString("TimerOutOfRange", resourceCulture);
      }
    }
    internal static string Unknown {
      get {
        return ResourceManager.GetString("Unknown", resourceCulture);
      }
    }
  }
}
