/*
 * Task type with a name, icon, image, color and an int Type; ProjectId is nullable, so a type need
 * not belong to one project.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskType
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long? ProjectId { get; set; }

        public long? IconId { get; set; }

        public string Icon { get; set; }

        public long? ImageId { get; set; }

        public string ImageBase64 { get; set; }

        public string Color { get; set; }

        public int Type { get; set; }
    }
}
