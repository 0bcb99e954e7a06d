/*
 * Wraps the deleted Contracts.Events.Event in Event, which is null until assigned, alongside the
 * base fields.
 */
namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class DeleteEventActionJson : UserActionJsonBase
    {
        public Contracts.Events.Event Event { get; set; } = null;
    }
}
