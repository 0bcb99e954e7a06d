using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for short links attached to entities. Get resolves the encoded uid,
    /// while GetByUrl matches the full url.
    /// </summary>
    public interface IShortLinkRepository
    {
        /// <summary>
        /// Сохранение коротких ссылок
        /// </summary>
        ShortLink Save(ShortLink item);

        /// <summary>
        /// Получение списка ссылок по комнате
        /// </summary>
        List<ShortLink> GetBy(long entityId, EntityTypes entityTypes);

        /// <summary>
        /// Получение ссылки по url
        /// </summary>
        ShortLink GetByUrl(string url);

        /// <summary>
        /// Получение ссылки по перекодированному url
        /// </summary>
        ShortLink Get(string uid);

        /// <summary>
        /// Удаление коротких ссылок
        /// </summary>
        void Delete(long id);
    }
}
