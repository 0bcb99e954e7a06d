/*
 * Email fields a filter condition can target; All is zero and so the default value.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public enum EmailField
    {
        All = 0,


        From = 1,


        To = 2,


        Subject = 3,


        Body = 4,


        Cc = 5,


        Bcc = 6,


        Size = 7,


        FolderId = 8,


        OwnerId = 9,
    }
}
