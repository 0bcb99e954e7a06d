/*
 * One results column per form step, with title, type, order and a deleted flag.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormResultsColumnDto
{
    public string StepId { get; init; }

    public string Title { get; init; }

    public string Type { get; init; }

    public bool Deleted { get; init; }

    public int Order { get; init; }
}
