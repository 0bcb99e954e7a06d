/*
 * Holds an add-link action: the created LinkItem, a second LinkItem in ContextLink, a
 * LinkDataModel and a name. Each starts as null, and the base-class fields come with them.
 */
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class AddLinkUserActionJson : UserActionJsonBase
    {
        public LinkItem Link { get; set; } = null;

        public LinkItem ContextLink { get; set; } = null;

        public LinkDataModel LinkDataModel { get; set; } = null;

        public string Name { get; set; } = null;
    }
}
