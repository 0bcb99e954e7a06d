/*
 * Wraps a product update description in ProductNotification; ProductUpdateInfo holds the update
 * id, version, release and update dates, image and update links, topic, text and an enabled flag.
 */
namespace TORTELIO.Storage.Server.Dal.Notifications.Entities
{
    public class ProductNotification
    {
        public ProductUpdateInfo UpdateInfo { get; set; }
    }
    public class ProductUpdateInfo
    {
        public string UpdateId { get; set; }

        public string Version { get; set; }

        public System.DateTime ReleaseDate { get; set; }

        public System.DateTime UpdateDate { get; set; }

        public string ImageUrl { get; set; }

        public string Topic { get; set; }

        public string Text { get; set; }

        public string UpdateUrl { get; set; }

        public bool IsEnabled { get; set; }
    }
}
