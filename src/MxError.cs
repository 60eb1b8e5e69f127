/*
 * Defines integer status codes in numeric bands: 2 to 6 for load failures, 21 and 22 for the
 * script, 100 to 103 for configuration, 900, and 1000 to 9000 for service progress. GetText maps
 * each code to a string looked up by the Strings resource class.
 */
namespace Obrotro.RemotePC.Service {
  public sealed class MxError {
    public const int NotFound                 = 2;
    public const int InvalidXml               = 3;
    public const int MissingElement           = 4;
    public const int DupeElement              = 5;
    public const int InvalidValue             = 6;

    public const int ScriptMissing            = 21;
    public const int ScriptInvalid            = 22;

    public const int NotConfigured            = 100;
    public const int TimerOutOfRange          = 101;
    public const int InvalidMachineOU         = 102;
    public const int InvalidUserSecurityGroup = 103;

    public const int ScriptModified           = 900;

    public const int Started                  = 1000;
    public const int Monitoring               = 2000;
    public const int Ended                    = 9000;

    /// <summary>
    /// Each listed code returns the Strings property of the same name, which is read through the
    /// resource manager in the current resource culture.
    /// </summary>
    public static string GetText(int error) {
      string errorMsg;

      switch (error) {
        case NotFound:
          errorMsg = Strings.NotFound;
          break;
        case NotConfigured:
          errorMsg = Strings.NotConfigured;
          break;
        case InvalidXml:
          errorMsg = Strings.InvalidXml;
          break;
        case MissingElement:
          errorMsg = Strings.MissingElement;
          break;
        case DupeElement:
          errorMsg = Strings.DupeElement;
          break;
        case InvalidValue:
          errorMsg = Strings.InvalidValue;
          break;
        case ScriptMissing:
          errorMsg = Strings.ScriptMissing;
          break;
        case ScriptInvalid:
          errorMsg = Strings.ScriptInvalid;
          break;
        case TimerOutOfRange:
          errorMsg = Strings.TimerOutOfRange;
          break;
        case InvalidMachineOU:
          errorMsg = Strings.InvalidMachineOU;
          break;
        case InvalidUserSecurityGroup:
          errorMsg = Strings.InvalidUserSecurityGroup;
          break;
        case ScriptModified:
          errorMsg = Strings.ScriptModified;
          break;
        case Started:
          errorMsg = Strings.Started;
          break;
        case Monitoring:
          errorMsg = Strings.Monitoring;
          break;
        case Ended:
          errorMsg = Strings.Ended;
          break;
        // Any code without a case falls here. GetText(0), the success value of
        // LoadConfigurationXml, returns Strings.Unknown.
        default:
          errorMsg = Strings.Unknown;
          break;
      }
      return errorMsg;
    }
  }
}
