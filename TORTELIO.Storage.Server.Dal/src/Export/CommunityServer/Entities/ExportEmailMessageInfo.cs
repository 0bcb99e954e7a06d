/*
 * Holds per-message flags as integers, not booleans, together with an id and a Uidl string for
 * export.
 */
namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    public sealed class ExportEmailMessageInfo
    {
        public int Id { get; set; }

        public int Unread { get; set; }

        public int Importance { get; set; }

        public int IsRemoved { get; set; }

        public string Uidl { get; set; }
    }
}
