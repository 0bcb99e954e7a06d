using System;

namespace TORTELIO.Storage.Server.Contracts.Models
{
    public class ClientApplicationTypeVersion
    {
        public int Id { get; set; }

        /// <summary>
        /// Версия
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Ссылка на дистрибутив
        /// </summary>
        public string DistributiveServerUrl { get; set; }

        /// <summary>
        /// Дата деплоя
        /// </summary>
        public DateTime DeployDate { get; set; }
    }
}
