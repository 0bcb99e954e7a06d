// ReSharper disable InconsistentNaming

namespace TORTELIO.Storage.Server.Common
{
    /// <summary>
    /// Values are set explicitly, so reordering members doesn't change stored numbers; no member
    /// has the value 4.
    /// </summary>
    public enum MessageSettingsTypeEnum
    {
        Default = 0,
        NewEmail = 1,
        WelcomeEmail = 2,
        RequestChangeEmail = 3,
        ResetPasswordEmail = 5,
        InviteEmail = 6,
        AuthCheckCodeNewDevice = 7,
        EmailChanged = 8,
        ConfirmResetPassword = 9,
        WelcomeEmailNoName = 10,
        ResetPasswordPhone = 11,
        ShareFile = 12,
        ShareFolder = 13,
        ResetPasswordByUserEmail = 14,
        DocumentAction = 15,

        NewDeviceLogin = 16,
        InviteInRangle = 17,
        /// <summary>
        /// An alias with the value 15, so ToString on 15 may return either name and parsing either
        /// name yields 15.
        /// </summary>
        ModifyDocument = DocumentAction
    }
}
