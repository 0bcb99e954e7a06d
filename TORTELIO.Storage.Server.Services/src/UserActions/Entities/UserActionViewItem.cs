namespace TORTELIO.Storage.Server.Services.UserActions.Entities
{
    /// <summary>
    /// One user action as shown in a page of actions.
    /// </summary>
    public class UserActionViewItem
    {
    }
}
