using System;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using AccessType = TORTELIO.Storage.Server.Contracts.AccessType;

namespace TORTELIO.Storage.Server.Dal.Files
{
    /// <summary>
    /// Описывает публичную ссылку на ресурс, может быть как временной так и постоянной,
    /// в зависимости от настроек
    /// </summary>
    public sealed class LinkItem
    {
        public long Id { get; set; }

        /// <summary>
        /// Для единственной версии этот id одинаковый, отличаются только версии
        ///     </summary>
        /// <value>The uid.</value>
        public string Uid { get; set; }
        
        public string Hash { get; set; }
        public long EntityId { get; set; }
        public long UserId { get; set; }
        public long Version { get; set; }
        public LinkLifeTimeType LifeTime { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Joins uid and version with an underscore, for example uid "a1" and version 3 give
        /// "a1_3".
        /// </summary>
        public string VersionUid => GetVersion(Uid, Version);
        
        public EntityTypes EntityType { get; set; }
        public AccessType AccessType { get; set; }
        /// <summary>
        /// Если ссылка защищена паролем то тут содержится этот пароль
        /// </summary>
        /// <value>The password.</value>
        public string Password { get; set; }

        /// <summary>
        /// Если ссылка защищена датой по истечению которой она
        /// становится недоступной, то истечением управляет LifeTime
        /// </summary>
        /// <value>The expiration date.</value>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Является ли данная ссылка ссылкой для анонимного пользователя? Или же она привязана к какому-то конретному пользователю?
        /// </summary>
        public bool IsAnonymous { get; set; }
        /// <summary>
        /// Built from EntityId alone, so every link to the same entity shares this key whatever its
        /// version, user or lifetime.
        /// </summary>
        public string GetKey() => StringHelper.GetSha1Hash($"{EntityId}_");

        /// <summary>
        /// Static so that a version uid can be built without a LinkItem.
        /// </summary>
        public static string GetVersion(string uid, long version)
        {
            return $"{uid}_{version}";
        }
    }
}
