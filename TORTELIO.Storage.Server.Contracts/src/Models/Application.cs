namespace TORTELIO.Storage.Server.Contracts.Models
{
    public class Application
    {
        public int Id { get; set; }

        /// <summary>
        /// Внешний ключ приложения
        /// </summary>
        public string Key { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Key of the application that signs in through the API.
        /// </summary>
        public const string Api = "Api";
    }
}
