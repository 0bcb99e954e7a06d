/*
 * Body holding the new text of an edited message.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class EditMessageRequest
{
    public string Text { get; set; }
}
