namespace TORTELIO.Storage.Server.Contracts.V2.Users
{
    /// <summary>
    /// Stored file ids of an avatar's source image and of its renditions by size, kept in
    /// AvatarEntity.Json.
    /// </summary>
    public class ImageJsonType
    {
        public string PicSource { get; set; }

        public string Pic1024 { get; set; }

        public string Pic512 { get; set; }

        public string Pic144 { get; set; }

        public string Pic96 { get; set; }
    }
}
