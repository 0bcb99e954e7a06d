/*
 * One profile filter entry: its type, a display name, a long value and a count.
 */
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class ProfileFilter
    {
        public ProfileFilterType Type { get; set; }
        public string Name { get; set; }
        public long Value { get; set; }
        public long Count { get; set; }
    }
}
