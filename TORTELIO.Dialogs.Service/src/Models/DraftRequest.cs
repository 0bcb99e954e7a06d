/*
 * Body holding the text of a chat draft.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class DraftRequest
{
    public string Text { get; set; }
}
