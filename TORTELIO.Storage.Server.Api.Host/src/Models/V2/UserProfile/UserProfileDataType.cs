namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserProfile
{
    /// <summary>
    /// Section of UpdateUserProfileData.Data an update targets; nothing reads or sends it, so it
    /// has no values of its own.
    /// </summary>
    public enum UserProfileDataType
    {
    }
}
