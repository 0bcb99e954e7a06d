/*
 * Gathers string constants in two groups. The first group is setting names: URL keys, lock and
 * switch keys, login client settings and support contacts. The second group is default values,
 * mostly HTTPS base addresses, each paired with a key by name, as ApiUrl with ApiUrlDefault. Every
 * member is a static readonly field except ContactsDefault, which is a settable static property.
 * Nothing here reads settings; the class only supplies the names and the fallbacks.
 */
namespace TORTELIO.Storage.Server.Common
{
    public static class MessageKeys
    {
        /// <summary>
        /// These are static readonly rather than const, so other assemblies read the values at run
        /// time instead of copying them in at compile time, and changing one does not need callers
        /// to be rebuilt.
        /// </summary>
        public static readonly string LockExternalLink = "LockExternalLink";
        public static readonly string CanRegisterCustomer = "Can.Register.Customer";
        public static readonly string CanRegister = "Can.Register";
        public static readonly string OAuthRedirectUrl = "oAuthRedirectUrl";
        public static readonly string ApiUrl = "apiUrl";
        public static readonly string SiteUrl = "siteUrl";

        public static readonly string WebDavUrl = "webDavUrl";

        public static readonly string DocumentServerUrl = "documentServerUrl";

        public static readonly string ApiUrlInternal = "apiUrlInternal";

        public static readonly string AdminUrl = "adminUrl";

        public static readonly string CalendarUrl = "calendarUrl";

        public static readonly string MailUrl = "mailUrl";

        public static readonly string DrawUrl = "drawUrl";

        public static readonly string PaymentsUrl = "paymentsUrl";

        public static readonly string ProjectsUrl = "projectsUrl";

        public static readonly string ContactsUrl = "contactsUrl";

        /// <summary>
        /// Like LockExternalLink, the Can.Register keys and EnableCommands, these lock and switch
        /// keys have no matching default in this class.
        /// </summary>
        public static readonly string LockLikeUserSearch = "LockLikeUserSearch";

        public static readonly string SwitchOffCheckSslCert = "SwitchOffCheckSslCert";

        public static readonly string LockAccessProfile = "LockAccessProfile";

        public static readonly string EnableCommands = "enableCommands";

        /// <summary>
        /// Default values start here. Most are named as their key plus Default, but
        /// ProjectsDefault, PaymentsDefault and DrawDefault drop the Url found in ProjectsUrl,
        /// PaymentsUrl and DrawUrl.
        /// </summary>
        public static readonly string ProjectsDefault = "https://projects.portal.example";

        public static readonly string PaymentsDefault = "https://payments.portal.example";

        public static readonly string DrawDefault = "https://draw.portal.example";

        public static readonly string ApiUrlDefault = "https://cdapi.portal.example";

        public static readonly string WebDavUrlDefault = "https://webdav.portal.example";

        public static readonly string SiteUrlDefault = "https://cddisk.portal.example";

        /// <summary>
        /// Unlike the other URL defaults, ApiUrlInternalDefault and DocumentServerUrlDefault point
        /// at the local machine over plain HTTP.
        /// </summary>
        public static readonly string ApiUrlInternalDefault = "http://localhost:38033";

        public static readonly string AdminUrlDefault = "https://admin-disk.portal.example";

        public static readonly string CalendarUrlDefault = "https://calendar.portal.example";

        public static readonly string MailUrlDefault = "https://cdmail.portal.example";

        public static readonly string ContactsUrlDefault = "https://contacts.portal.example";

        /// <summary>
        /// Holds the same text as SiteUrlDefault, so both keys fall back to the same value.
        /// </summary>
        public static readonly string OAuthRedirectUrlDefault = "https://cddisk.portal.example";

        public static readonly string DocumentServerUrlDefault = "http://127.0.0.1:8083";

        public static readonly string AppTypeDefault = "pack";

        /// <summary>
        /// This is the only member that can be reassigned at run time. It has no initializer, so it
        /// is null until something sets it, and it is separate from ContactsUrlDefault.
        /// </summary>
        public static string ContactsDefault { get; set; }

        public static readonly string IsEnableProjects = "enableProjects";

        /// <summary>
        /// The login settings use dotted key names, unlike the camelCase URL keys, and each one has
        /// its own default next to it.
        /// </summary>
        public static readonly string MySchoolBaseUrl = "myschool.login.url";

        public static readonly string MySchoolBaseDefault = "https://login.myschool.edu.ru";

        public static readonly string MySchoolClientSecret = "myschool.client.secret";

        public static readonly string MySchoolClientSecretDefault = "YOUR_CLIENT_SECRET";

        public static readonly string MySchoolClientId = "myschool.client.id";

        public static readonly string MySchoolClientIdDefault = "1";

        /// <summary>
        /// SupportEmail and SupportPhone have no default in this class.
        /// </summary>
        public static readonly string SupportEmail = "support.email";

        public static readonly string SupportPhone = "support.phone";

        /// <summary>
        /// Pairs with AppTypeDefault, which is declared earlier in the class.
        /// </summary>
        public static readonly string AppType = "appType";
    }
}
