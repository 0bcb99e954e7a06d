namespace TORTELIO.Storage.Server.Dal.Widgets
{
    /// <summary>
    /// A widget; UserId is set when the user shows it.
    /// </summary>
    public class Widget
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int Type { get; set; }

        public long? UserId { get; set; }
    }
}
