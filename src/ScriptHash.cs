namespace Obrotro.RemotePC.Service {
  public static class ScriptHash {
    /// <summary>
    /// Expected SHA-1 of the script, stored as 40 uppercase hex digits.
    /// </summary>
    public const string sha1CheckSum = "6735AC53BA6E16BCEC5F163734CF3AADDFF53748";
  }
}
