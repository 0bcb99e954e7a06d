/*
 * Body for posting a poll. Unless the client sends otherwise, polls are anonymous and
 * single-choice; ThreadRootId is optional.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class CreatePollRequest
{
    public string Question { get; set; }

    public List<string> Options { get; set; } = new();

    public bool IsAnonymous { get; set; } = true;

    public bool IsMultiple { get; set; }

    public long? ThreadRootId { get; set; }
}
