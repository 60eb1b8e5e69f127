/*
 * Holds one constant, sha1CheckSum, a fixed 40-character hexadecimal string.
 */
namespace Obrotro.RemotePC.Service {
  public static class ScriptHash {
    public const string sha1CheckSum = "9C878F04F1B64F0D44D0A86B6F56E29A024A496F";
  }
}
