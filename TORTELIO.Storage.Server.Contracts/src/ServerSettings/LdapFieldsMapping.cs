/*
 * Settings object that maps each user field to the name of the directory attribute holding its
 * value. This lets the same reading code work with directories that use different attribute names.
 * Every value is a string attribute name, including BirthDate and IsDeleted, so none of them holds
 * a date or flag itself.
 */
namespace TORTELIO.Storage.Server.Contracts.ServerSettings
{
    /// <summary>
    /// Names of the directory attributes that fill the user fields.
    /// </summary>
    public sealed class LdapFieldsMapping
    {
        public string Login { get; set; }
        public string FirstName { get; set; }
        public string SecondName { get; set; }
        public string MiddleName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string BirthDate { get; set; }
        public string PrincipalName { get; set; }
        public string Position { get; set; }
        public string Organization { get; set; }
        public string City { get; set; }
        public string IsDeleted { get; set; }
        public string TeamNumber { get; set; }
        public string LinkEmail { get; set; }
    }
}
