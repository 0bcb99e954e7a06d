namespace TORTELIO.Storage.Server.Dal.Users
{
    /// <summary>
    /// One tab of the user's settings with its own settings object.
    /// </summary>
    public class UserTab<T>
    {
        public T Settings { get; set; }
    }
}
