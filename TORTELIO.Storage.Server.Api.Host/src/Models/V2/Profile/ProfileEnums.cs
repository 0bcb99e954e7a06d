namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    /// <summary>
    /// State of a safe user deletion, mapped from its user task.
    /// </summary>
    public enum SafeDeleteUsersStatus
    {
        None,
        Success,
        Error
    }

    /// <summary>
    /// Filters of the profile list; sent lower-cased as the filter's value.
    /// </summary>
    public enum ProfileFilterType
    {
        Active,
        Department,
        Email
    }
}
