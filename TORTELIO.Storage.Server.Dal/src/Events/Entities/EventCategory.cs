namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    /// <summary>
    /// Пока данного объекта нет - нет и категорий в раписании что вполне соответсвует реальности
    /// сервиса, тоже самое и чат каналы и тд - в бесплатном доступе не предоставляем
    /// </summary>
    public class EventCategory
    {
        
    }
}
