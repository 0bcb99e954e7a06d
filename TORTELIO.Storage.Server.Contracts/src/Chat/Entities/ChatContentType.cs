/*
 * Message content kinds. Media kinds count up from Text at 0, while Edit, Delete and System take
 * negative values.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public enum ChatContentType
    {
        Edit = -3,

        Delete = -2,
        
        System = -1,
        
        Text = 0,

        Audio = 1,

        Video = 2,

        Photo = 3
    }
}
