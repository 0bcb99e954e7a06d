/*
 * Gives shared error codes extra names. Three enums and one constant take all their values from
 * ErrorCodes, so names in different enums, and sometimes two in the same enum, stand for one
 * number.
 */
namespace TORTELIO.Storage.Server.Common.Consts
{
    // Error codes the API host's controllers put in an ApiException: the codes of ErrorCodes under
    // the names the controllers use.

    public enum ApiSubStatusCode
    {
        NoRights = ErrorCodes.GeneralErrors.NoRights,
        NoRights_UserCanNotChangeSuperAdmin = ErrorCodes.GeneralErrors.NotRightsForSuperAdmin,
        NoRights_UserCanNotChangeYourStatus = ErrorCodes.GeneralErrors.NotRightsForSelf
    }

    public enum ApiResponseStatus
    {
        EmptyParameter = ErrorCodes.GeneralErrors.EmptyParameter,
        NoRights = ErrorCodes.GeneralErrors.NoRights,
        DeleteSuperVisor = ErrorCodes.GeneralErrors.NotRightsForSuperAdmin,
        DeleteYourself = ErrorCodes.GeneralErrors.NotRightsForSelf
    }

    public enum AppApiCode
    {
        Error_NoRights = ErrorCodes.GeneralErrors.NoRights,
        Error_RoleNotFound = ErrorCodes.RoleErrors.RoleNotFound,
        QuotaEmptyName = ErrorCodes.UserQuotaErrors.EmptyQuotaName,
        QuotaZeroSize = ErrorCodes.UserQuotaErrors.ZeroQuotaSize,
        QuotaNameTooBig = ErrorCodes.UserQuotaErrors.LongQuotaName,
        Error_QuotaNotFound = ErrorCodes.UserQuotaErrors.NotFoundQuota,
        /// <summary>
        /// This shares its value with Error_QuotaNotFound, so Enum.ToString for that value may give
        /// either name, and both names parse to the same number.
        /// </summary>
        NotFound_QuotaNotFound = ErrorCodes.UserQuotaErrors.NotFoundQuota,
        /// <summary>
        /// This is a quota-specific name for the general empty-parameter code.
        /// </summary>
        EmptyUserQuota = ErrorCodes.GeneralErrors.EmptyParameter
    }

    public static class ApiExceptionCode
    {
        /// <summary>
        /// It is a const int rather than an enum member, so it can be used where a plain number is
        /// expected.
        /// </summary>
        public const int NotAccessException = ErrorCodes.GeneralErrors.NoRights;
    }
}
