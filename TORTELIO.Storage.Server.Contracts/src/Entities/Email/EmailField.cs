/*
 * Field selectors numbered 0 to 9; an unassigned value reads as All (0).
 */
namespace TORTELIO.Storage.Server.Contracts.Entities.Email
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
