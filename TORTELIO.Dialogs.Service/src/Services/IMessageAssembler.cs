/*
 * Declares how stored MessageRow records become MessageDto lists, with an overload that also takes
 * a nullable viewer id.
 */
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface IMessageAssembler
{
    Task<List<MessageDto>> BuildAsync (IReadOnlyList<MessageRow> rows, CancellationToken cancellationToken);

    Task<List<MessageDto>> BuildAsync (IReadOnlyList<MessageRow> rows, long? viewerId, CancellationToken cancellationToken);
}
