namespace TORTELIO.Storage.Server.Services.Auth
{
    /// <summary>
    /// Whether a reset code is still valid, and the password rules the new password must meet.
    /// </summary>
    public class ResetPasswordData
    {
        public bool IsActive { get; set; }

        public int MinLength { get; set; }

        public bool UseCapitalLetters { get; set; }

        public bool UseDigital { get; set; }

        public bool UseSpecialCharacters { get; set; }

        public bool UseLowLetter { get; set; }

        public bool UseAllowedSpecialCharacters { get; set; }
    }
}
