/*
 * Models an exported role with string ids, a category, a parent, a Cid and a removed flag.
 */
namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    public sealed class ExportedRole
    {
        public ExportedRole()
        {
        }

        /// <summary>
        /// Sets Tenant to 1, while the parameterless constructor leaves it at 0.
        /// </summary>
        public ExportedRole(string id, string name)
        {
            this.Id = id;
            this.Name = name;
            this.Tenant = 1;
        }

        public int Tenant { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string CategoryId { get; set; }

        public string ParentId { get; set; }

        public string Cid { get; set; }

        public bool Removed { get; set; }
    }
}
