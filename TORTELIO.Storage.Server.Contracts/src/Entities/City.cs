namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// City with a name and a hash of that name; Country is held here as a string, not a Country
    /// object.
    /// </summary>
    public class City
    {
        public long Id { get; set; }

        public string NormalizedName { get; set; }

        public string NormalizedHash { get; set; }

        /// <summary>   
        /// Страна, в котором находится город
        /// </summary>
        public string Country { get; set; }

        /// <summary>   
        /// Ссылка на родителя
        /// </summary>
        public long? ParentId { get; set; }
    }
}
