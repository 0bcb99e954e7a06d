/*
 * Serves as the base class that every action class here derives from. Each subclass inherits an
 * ApiContext plus OldValue and NewValue strings, all null by default. Unlike its subclasses it is
 * not sealed.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public class UserActionJsonBase
    {
        public ApiContext Context { get; set; } = null;

        public string OldValue { get; set; } = null;

        public string NewValue { get; set; }= null;

    }
}
