/*
 * Validates nicknames, which must be 3 to 30 characters long and contain none of five forbidden
 * characters, and cleans them by removing those characters. Cleaning does not check length, so its
 * result can still fail validation.
 */
namespace ZentaTec.Server.Services;

public class UserService
{
    public bool ValidateNickname(string nickname)
    {
        if (string.IsNullOrWhiteSpace(nickname)) return false;
        // Length counts UTF-16 code units, so "ab" fails and a 30-character name passes.
        if (nickname.Length < 3 || nickname.Length > 30) return false;
        
        var invalidChars = new[] { '/', '\\', '[', ']', '|' };
        if (nickname.Any(c => invalidChars.Contains(c))) return false;
        
        return true;
    }
    
    public string SanitizeNickname(string nickname)
    {
        var invalidChars = new[] { '/', '\\', '[', ']', '|' };
        foreach (var c in invalidChars)
        {
            // Each forbidden character is removed wherever it appears, so "[Bob]" becomes "Bob"
            // before the trim.
            nickname = nickname.Replace(c.ToString(), "");
        }
        return nickname.Trim();
    }
}
