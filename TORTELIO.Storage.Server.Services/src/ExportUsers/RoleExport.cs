/*
 * Pairs a role Name with a Parent string, so the parent is referred to by text and not by an
 * object link.
 */
namespace TORTELIO.Storage.Server.Services.ExportUsers
{
    public sealed class RoleExport
    {
        public string Name { get; set; }

        public string Parent { get; set; }
    }
}
