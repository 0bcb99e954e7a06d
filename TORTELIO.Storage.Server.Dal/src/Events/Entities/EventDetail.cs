using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    /// <summary>
    /// Части тела события, которые могут быть либо уникальны для повторения события
    /// либо уникальный весь длят всех последующих повторений
    /// </summary>
    public sealed class EventDetail
    {
        public long Id { get; set; }
        /// <summary>
        /// Null for a detail that has no parent.
        /// </summary>
        public long? ParentId { get; set; }
        public long OwnerId { get; set; }
        public long CalendarId { get; set; }

        public EventRecurringType Type { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Длительность встречи
        /// </summary>
        /// <value>The duration in seconds.</value>
        public long DurationInSeconds { get; set; }
        /// <summary>
        /// свободное поле для ввода адреса
        /// </summary>
        /// <value>The address.</value>
        public string Address { get; set; }
        /// <summary>
        /// Свободное поле для ввода названия места
        /// </summary>
        /// <value>The place.</value>
        public string Place { get; set; }

        /// <summary>
        /// Будет связанно с гео-сервисом
        /// </summary>
        /// <value>The geo identifier.</value>
        public long? GeoId { get; set; }
        /// <summary>
        /// Установка где false - событие видят все, либо только приглашенные, в зависимости от установки
        /// </summary>
        /// <value><c>true</c> if this instance is private; otherwise, <c>false</c>.</value>
        public bool IsPrivate { get; set; }
        /// <summary>
        /// Если true - ищем в таблице files в которой есть дата
        /// для этого эвента(ссылки на файлы), можно сделать так - что отображается счетчик материалов.
        /// Сейчас идет не по этому пути - ссылки отсылаются в EventAttachment(где храним лишь id файла)
        /// </summary>
        /// <value><c>true</c> if this instance has materials; otherwise, <c>false</c>.</value>
        public bool HasMaterials { get; set; }
        public string ExternalId { get; set; }
        public EventRecurring Recurring { get; set; }
        public EventCategory Category { get; set; }
        public List<EventParticipant> Participants { get; set; }

        /// <summary>
        /// Заполняется вручную - только для канала - для ускорения участия - данные об участниках, не храним это
        /// в таблицах
        /// </summary>
        public List<ShortContact> ParticipantContacts { get; set; }

        /// <summary>
        /// Необходимо заполнять вручную, т.к. не будем делать hasMany, т.к. возитесь потом с нахождением подходящих из Details
        /// Во всех остальных таблицах где существуют подобные процедуры заполняем всегда вручную
        /// </summary>
        public List<EventException> Exceptions { get; set; }

        /// <summary>
        /// Если выполнено условие на сервере = true -> тогда в отображении
        /// HasParticipant - показление шляпочки об участии
        /// </summary>
        public bool HasParticipant { get; set; }

        public string Uid { get; set; }
        /// <summary>
        /// Время последнего обновления(используется advancedModel dateModificaiton) - на низком уровне -
        /// используем UtcNow
        /// </summary>
        public DateTime LastModificationDate { get; set; }

        /// <summary>
        /// Not among the fields copied by Clone.
        /// </summary>
        public long? CurrentUserId { get; set; }

        /// <summary>
        /// Returns the first failed check as (false, message), or (true, "") when all pass.
        /// Recurrence is checked before calendar and name.
        /// </summary>
        public Tuple<bool, string> Validate()
        {
            var recurringValidate = RecurringValidate();
            if(!recurringValidate.Item1) return recurringValidate;

            // Ids start at 1, so zero (an unset long) and negatives count as no calendar.
            if(CalendarId < 1)
                return Tuple.Create(false, "CalendarId can not be empty");

            // Only null and "" are rejected; a name of spaces passes.
            if(string.IsNullOrEmpty(Name))
                return Tuple.Create(false, "Name can not be empty");

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// A missing Recurring is valid for any Type. The rule is picked by this detail's Type, not
        /// by Recurring.RecurringType, so the two can disagree.
        /// </summary>
        Tuple<bool, string> RecurringValidate()
        {
            if(Recurring == null) return Tuple.Create(true, "");

            // OneTime and EachDay need no extra fields and fall through to success.
            switch (Type)
            {
                case EventRecurringType.EachMonth:
                    if(!Recurring.DayNumber.HasValue)
                        return Tuple.Create(false, "DayNumber is empty");
                break;
                case EventRecurringType.EachWeek:
                    if(!Recurring.DayOfWeek.HasValue)
                        return Tuple.Create(false, "DayOfWeek is empty");
                break;
                // A yearly date needs both day and month, for example DayNumber 29 with
                // MonthNumber 2.
                case EventRecurringType.EachYear:
                    if(!Recurring.DayNumber.HasValue)
                        return Tuple.Create(false, "DayNumber is empty");

                    if(!Recurring.MonthNumber.HasValue)
                        return Tuple.Create(false, "MonthNumber is empty");
                break;
            }
            return Tuple.Create(true, String.Empty);
        }

        /// <summary>
        /// Copies content only. Id, ParentId, Uid, LastModificationDate, CurrentUserId, Exceptions
        /// and ParticipantContacts are left at their defaults.
        /// </summary>
        public EventDetail Clone()
        {
            EventDetail newDetail = new EventDetail
            {
                Address = Address,
                CalendarId = CalendarId,
                Category = Category,
                Description = Description,
                DurationInSeconds = DurationInSeconds,
                ExternalId = ExternalId,
                GeoId = GeoId,
                HasMaterials = HasMaterials,
                IsPrivate = IsPrivate,
                Name = Name,
                OwnerId = OwnerId,
                Participants = Participants?.ToList(),
                Place = Place,
                Recurring = Recurring != null ? Recurring.Clone() : null,
                Type = this.Type,
                HasParticipant = HasParticipant
            };

            return newDetail;
        }
    }
}
