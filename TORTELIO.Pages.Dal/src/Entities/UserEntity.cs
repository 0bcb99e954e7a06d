/*
 * Mutable row for one user: timestamps, profile fields such as name, username, email and picture,
 * a password string, dark mode and language preferences, an active workspace id held as a string,
 * a plan, an external id, and access and refresh token strings.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Raw auth/profile fields of a user.
    /// </summary>
    public sealed class UserEntity
    {
        public long Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public bool IsDarkMode { get; set; }
        public string ProfilePictureUrl { get; set; }
        public string ActiveWorkspaceId { get; set; }
        public string Plan { get; set; }
        public string ExternalUserId { get; set; }
        public string Lang { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
