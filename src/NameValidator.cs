/*
 * Rejects names that are empty, longer than 64 characters, or that contain any InvalidCharacters
 * character.
 */
namespace Obrotro.RemotePC.Service {
  public static class NameValidator {
    public const string InvalidCharacters = "\\/;:#.*?=<>|[]()\"'";

    public static bool InvalidName(string name) {
      if (name.Length == 0 || name.Length > 64) return true;
      return name.IndexOfAny(InvalidCharacters.ToCharArray()) >= 0;
    }
  }
}
