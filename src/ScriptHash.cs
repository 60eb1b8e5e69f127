namespace Obrotro.RemotePC.Service {
  public static class ScriptHash {
    /// <summary>
    /// Expected SHA-1 of the script, stored as 40 uppercase hex digits.
    /// </summary>
    public const string sha1CheckSum = "8880977839E9FB0CE58E1CE4817FFEF305E9EB1F";
  }
}
