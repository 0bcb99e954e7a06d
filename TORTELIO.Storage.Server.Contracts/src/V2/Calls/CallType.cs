namespace TORTELIO.Storage.Server.Contracts.V2.Calls
{
    /// <summary>
    /// Kind of a call; stored as its number in ChatCalls.CallType.
    /// </summary>
    public enum CallType
    {
        AudioCall = 0,
        AudioConference = 1,
        VideoCall = 2,
        VideoConference = 3,
    }
}
