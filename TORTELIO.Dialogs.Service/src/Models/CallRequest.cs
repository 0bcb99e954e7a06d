/*
 * Request bodies for starting a call and for inviting users into a running one; in both, IsVideo
 * chooses video over audio.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class CallRequest
{
    // Отсылать ли событие о звонке участникам чата.
    public bool Notify { get; set; }

    public bool IsVideo { get; set; }
}

// Приглашение людей, не состоящих в чате, в уже идущий групповой звонок.
public sealed class CallInviteRequest
{
    /// <summary>
    /// Starts as an empty list, so a body that omits UserIds never leaves it null.
    /// </summary>
    public List<long> UserIds { get; set; } = new();

    public bool IsVideo { get; set; }
}
