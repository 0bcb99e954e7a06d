/*
 * Declares call add-ons tied to a chat: inviting people, creating guest links, and starting,
 * reading and stopping a recording. Only JoinAsGuestAsync and GetEgressAsync take no DialogsUser.
 * The guest path uses a code and a name instead.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface ICallExtrasService
{
    Task InviteAsync (DialogsUser user, long chatId, CallInviteRequest request, CancellationToken cancellationToken);

    Task<GuestLinkDto> CreateGuestLinkAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    Task<CallConnectionDto> JoinAsGuestAsync (string code, string name, CancellationToken cancellationToken);

    Task<RecordingDto> GetRecordingAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    Task<RecordingDto> StartRecordingAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    /// <summary>
    /// Looked up by egress id alone, with no chat or user, and the result may be null.
    /// </summary>
    Task<EgressResult?> GetEgressAsync (string egressId, CancellationToken cancellationToken);

    Task StopRecordingAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);
}
