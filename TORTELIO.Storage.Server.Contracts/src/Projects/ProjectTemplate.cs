/*
 * Project template with id, name and an int Type.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTemplate
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public int Type { get; set; }
    }
}
