namespace TORTELIO.Storage.Server.Dal.Profile.Entities
{
    /// <summary>
    /// Whether a user's e-mail address is confirmed; used as the id of a profile filter item.
    /// </summary>
    public enum EmailActivationStatus
    {
        Wait = 0,
        Active = 1,
    }
}
