namespace TORTELIO.Storage.Server.Services.Messages
{
    /// <summary>
    /// Current: the users are in the call; End: they left it; EndAll: the listed calls ended.
    /// </summary>
    public enum CallRequestStates
    {
        Current,
        End,
        EndAll
    }
}
