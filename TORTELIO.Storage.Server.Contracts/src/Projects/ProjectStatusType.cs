/*
 * Status definition that can be tied to an entity through EntityId and EntityType. It carries
 * display data: icon, image, pattern, color, order and an int Type.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectStatusType
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long? EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        public string Icon { get; set; }

        public long? IconId { get; set; }

        public long? Order { get; set; }

        public long? ImageId { get; set; }

        public long? PatternId { get; set; }

        /// <summary>
        /// Image data kept as a Base64 string, next to the ImageId reference.
        /// </summary>
        public string ImageBase64 { get; set; }

        public string Color { get; set; }

        public int Type { get; set; }
    }
}
