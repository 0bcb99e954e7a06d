using System;
using System.Linq.Expressions;
namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    /// <summary>
    /// Рекурсивные настройки для событй
    /// </summary>
    public sealed class EventRecurring
    {
        public long Id { get; set; }
        /// <summary>
        /// Кому принадлежат настройки
        /// </summary>
        /// <value>The event identifier.</value>
        public long DetailId { get; set; }

        /// <summary>
        /// В каком месяце года это событие проиходит
        /// </summary>
        /// <value>The month number.</value>
        public int? MonthNumber { get; set; }

        /// <summary>
        /// В какой день недели повторяется это событие
        /// </summary>
        /// <value>The day of week.</value>
        public DayOfWeekFlag? DayOfWeek { get; set; }

        /// <summary>
        /// День в месяце при старте календарного года
        /// при этом этот день никогда не может
        /// измениваться, напр. 29 февраля 2016
        /// </summary>
        /// <value>The day number.</value>
        public int? DayNumber { get; set; }
        public DateTime RecurringStartDate { get; set; }
        public DateTime? RecurringEndDate { get; set; }

        #region Bind By One Interval

        /// <summary>
        /// Интервал повторения в части
        /// раписания
        /// </summary>
        public int? RecurringTimeInterval { get; set; }

        /// <summary>
        /// Интервал вычисления - он указывает температуру вычеслений и приоритет
        /// </summary>
        public int? IntervalType { get; set; }

        /// <summary>
        /// Еще одна избыточность - для быстроты вычеслений
        /// </summary>
        public EventRecurringType RecurringType { get; set; }
        /// <summary>
        /// for uniqueness
        /// </summary>
        public string Guid { get; set; }
        #endregion

        /// <summary>
        /// Копирует объект, при этом сам объект не копируется - только данные в нем
        /// для сравнения дабл программ и быстрой компоновки и сравнения объектов
        /// описаваемых olv
        /// Нет надобности в копировании само объекта,нам важны
        /// лишь данные
        /// </summary>
        /// <returns>The clone.</returns>
        public EventRecurring Clone()
        {
            // Id and DetailId are not copied, so the copy is not tied to any stored detail until
            // they are set.
            return new EventRecurring
            {
                DayNumber = DayNumber,
                DayOfWeek = DayOfWeek,
                MonthNumber = MonthNumber,
                RecurringEndDate = RecurringEndDate,
                RecurringStartDate = RecurringStartDate,
                RecurringTimeInterval = RecurringTimeInterval,
                IntervalType = IntervalType,
                RecurringType = RecurringType,
                Guid = Guid
            };
        }
    }
}
