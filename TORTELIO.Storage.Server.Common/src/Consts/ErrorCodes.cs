/*
 * Numeric application error codes, grouped by area in nested static classes, with each area using
 * its own thousand block: 51xxx general, 52xxx authentication, 53xxx documents, 54xxx email, 55xxx
 * settings, 56xxx roles, 57xxx user quotas and 58xxx customers. These are detail codes separate
 * from the HTTP-style ApiStatusCode; ApiException carries one of each, and R7Exception subclasses
 * report one through ErrorCode. Some groups re-export codes from other groups under their own
 * names.
 */
namespace TORTELIO.Storage.Server.Common.Consts
{
    public static class ErrorCodes
    {
        /// <summary>
        /// Static readonly rather than const, so it can't be used in switch case labels, attribute
        /// arguments or other constants. R7Exception returns it when a subclass doesn't override
        /// ErrorCode.
        /// </summary>
        public static readonly int None = -1;

        public static class RoleErrors
        {
            // ReSharper disable once MemberHidesStaticFromOuterClass
            public const int RoleNotFound = 56001;

            /// <summary>
            /// These three are mutable static fields, unlike the constant above, so their values
            /// are read at run time and they can't serve as case labels or initialize other
            /// constants.
            /// </summary>
            public static int CanNotHaveParent = 56003;
            public static int SelectCustomer = 56004;
            public static int CanNotSelfParent = 56005;
        }

        /// <summary>
        /// Consecutive codes 52001 to 52008; a new code should take the next free number in this
        /// block so it can't collide with another group.
        /// </summary>
        public static class AuthenticationErrors
        {
            public const int InvalidLoginOrPassword = 52001;
            public const int UDIDNotFound = 52002;
            public const int UnknownApplicationType = 52003;
            public const int DeviceIsDisabled = 52004;
            public const int IncorrectUserType = 52005;
            public const int InvalidPassword = 52006;
            public const int InvalidEmailFormat = 52007;
            public const int ToManyRequests = 52008;
        }

        /// <summary>
        /// The first two codes belong to this group; the rest are constants copied from other
        /// groups, so their values are baked in at compile time in every assembly that uses them
        /// and change there only after recompiling.
        /// </summary>
        public static class CustomerErrors
        {
            public const int CustomerHaveUsers = 58001;
            public const int CustomerQuotaSizeExceed = 58002;

            // The general and settings codes under the names the customer API uses.
            public const int CustomerIsNotExists = GeneralErrors.CustomerIsNotExists;
            public const int EmptyCustomer = GeneralErrors.EmptyCustomer;
            public const int EmptyCustomerName = GeneralErrors.EmptyCustomerName;
            public const int ParentNotSet = GeneralErrors.ParentNotSet;
            /// <summary>
            /// Same value as GeneralErrors.EmptyParameter (51012), so code that receives 51012
            /// can't tell which name was thrown.
            /// </summary>
            public const int EmptySettings = GeneralErrors.EmptyParameter;
            public const int NotConfiguredPasswordSecurity = SettingsErrors.NotConfiguredPasswordSecurity;
            public const int IncorrectPasswordSecurityMinLength = SettingsErrors.IncorrectPasswordSecurityMinLength;
        }

        /// <summary>
        /// The general codes under the names the customer API uses.
        /// </summary>
        public static class CommonErrors
        {
            public const int NoRights = GeneralErrors.NoRights;
            public const int EmptyParameter = GeneralErrors.EmptyParameter;
        }

        public static class DocumentErrors
        {
            public const int InvalidDocumentName = 53001;
        }

        /// <summary>
        /// Consecutive codes 54001 to 54018.
        /// </summary>
        public static class EmailErrors
        {
            public const int NotConfiguredCustomersEmail = 54001;
            public const int NotSendEmail = 54002;
            public const int DontHaveEmail = 54003;
            public const int EmailAlreadyActivated = 54004;
            public const int EmailNotActivated = 54005;
            public const int InputEmptyEmail = 54006;
            public const int NotExistsMxRecords = 54007;
            public const int CantCreateDomain = 54008;
            public const int NotFoundEmailServer = 54009;
            public const int EmailAlreadyLinked = 54010;
            public const int EmailIsNotExists = 54011;
            public const int NotFoundImapFolder = 54012;
            public const int CantCreateEmail = 54013;
            public const int CantLinkEmail = 54014;
            public const int EmailExists = 54015;
            public const int InvalidEmail = 54016;
            public const int EmailServerError = 54017;
            public const int AdditionalEmailEqualsEmail = 54018;
        }

        /// <summary>
        /// Base codes that CustomerErrors and CommonErrors alias; changing a value here changes
        /// those aliases too, after recompilation.
        /// </summary>
        public static class GeneralErrors
        {
            #region Общие ошибки

            /// <summary>
            /// Reported by EntityNotFoundException through its ErrorCode override.
            /// </summary>
            public const int ObjectNotFound = 51001;

            /// <summary>
            /// A body detail code distinct from ApiStatusCode.InvalidToken (461), which is the
            /// status value.
            /// </summary>
            public const int InvalidToken = 51002;
            public const int ObjectIsNotActive = 51003;
            /// <summary>
            /// Reported by EntityAlreadyExistsException.
            /// </summary>
            public const int ObjectAlreadyExists = 51004;
            public const int ParentNotFound = 51005;
            public const int NoRights = 51006;
            public const int WrongAccessListId = 51007;
            public const int CantBeDeletedCauseDependencies = 51008;
            public const int SiteServiceNotFound = 51009;
            public const int UserIsExists = 51010;
            public const int CustomerIsExists = 51011;

            /// <summary>
            /// Shared by CustomerErrors.EmptySettings and CommonErrors.EmptyParameter.
            /// </summary>
            public const int EmptyParameter = 51012;

            public const int InternalError = 51013;
            public const int EmptyCustomerName = 51014;
            public const int CustomerIsNotExists = 51015;
            public const int PasswordNotChanges = 51016;
            public const int UserIsNotExists = 51017;
            public const int ParentNotSet = 51018;
            public const int NotFoundAll = 51019;
            public const int EmptyOrWhiteSpaceLogin = 51020;
            public const int EmptyCustomer = 51021;
            public const int UserExistsByLogin = 51022;
            public const int UserExistsByEmail = 51023;
            public const int UserExistsByPhone = 51024;
            public const int NotRightsForSuperAdmin = 51025;
            public const int NotRightsForSelf = 51026;

            #endregion Общие ошибки
        }

        /// <summary>
        /// Consecutive codes 55001 to 55012; the first two are also exposed through CustomerErrors.
        /// </summary>
        public static class SettingsErrors
        {
            public const int NotConfiguredPasswordSecurity = 55001;
            public const int IncorrectPasswordSecurityMinLength = 55002;
            public const int NotConfiguredCanRegisterCustomer = 55003;
            public const int SetupEmailSshIntegration = 55004;
            public const int NoPackInstance = 55005;
            public const int NotExistsEmailConfirmTemplate = 55006;
            public const int NotSetCommandUrl = 55007;
            public const int WrongCommonViewSettingsName = 55008;
            public const int NotFoundLdapField = 55009;
            public const int FailLdapAuth = 55010;
            public const int IncorrectTeamRabbitPassword = 55011;
            public const int HaveNotLocalRabbit = 55012;
        }

        /// <summary>
        /// Consecutive codes 57001 to 57004.
        /// </summary>
        public static class UserQuotaErrors
        {
            public const int EmptyQuotaName = 57001;
            public const int ZeroQuotaSize = 57002;
            public const int LongQuotaName = 57003;
            public const int NotFoundQuota = 57004;
        }
    }
}
