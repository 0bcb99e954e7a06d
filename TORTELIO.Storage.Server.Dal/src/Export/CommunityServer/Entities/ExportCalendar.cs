/*
 * Holds one calendar row from the export source, filled by column alias in
 * CommunityServerRepository.GetCalendars.
 */
namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    public sealed class ExportCalendar
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string TextColor { get; set; }

        public string BackColor { get; set; }
    }
}
