namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserInfo
{
    /// <summary>
    /// Old kind of a user (FullUserInfoModel.UserKind, obsolete); nothing sets it, so it has no
    /// values of its own.
    /// </summary>
    public enum UserKind
    {
    }
}
