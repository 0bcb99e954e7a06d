/*
 * Body carrying only the title for a new topic.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class CreateTopicRequest
{
    public string Title { get; set; }
}
