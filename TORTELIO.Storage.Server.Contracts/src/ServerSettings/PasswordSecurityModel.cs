/*
 * Password policy: a minimum length and flags for capital letters, lowercase letters, digits and
 * special characters, plus a switch for allowed special characters.
 */
namespace TORTELIO.Storage.Server.Contracts.ServerSettings
{
    public class PasswordSecurityModel
    {
        public int MinLength { get; set; }

        public bool UseCapitalLetters { get; set; }

        public bool UseDigital{ get; set; }

        public bool UseSpecialCharacters { get; set; }

        public bool UseLowLetter { get; set; }

        public bool UseAllowedSpecialCharacters { get; set; }
    }
}
