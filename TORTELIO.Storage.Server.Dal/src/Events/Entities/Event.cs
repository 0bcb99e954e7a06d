using System;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    /// <summary>
    /// Описывает конкретную дату события
    /// </summary>
    public sealed class Event
    {
        public long Id { get; set; }
        /// <summary>
        /// Не-рекурринговое адекватное представление
        /// </summary>
        /// <value>The single identifier.</value>
        public long SingleId { get; set; }
        /// <summary>
        /// Дата события, Date.Value без TimeValue содержит информацию про интервал проведения
        /// По первому интервалу сортируем, а остальное для удобства отображения
        /// </summary>
        /// <value>The date.</value>
        public DateTime Date { get; set; }


        /// <summary>
        /// Дата последнего изменения - по ней пушем обновления
        /// </summary>
        /// <value>The last modification date.</value>
        public DateTime LastModificationDate { get; set; }
        /// <summary>
        /// Статус события - отменено - перенесено - отменяется в связанной таблице
        /// </summary>
        /// <value>The status.</value>
        public EventStatus Status { get; set; } = EventStatus.None;

        public EventDetail Details { get; set; }

        /// <summary>
        /// Details must be set before calling, because Details.Type is read without a null check.
        /// </summary>
        public Tuple<bool, string> Validate()
        {
            // Only one-time events need a date; a default DateTime counts as empty.
            if(Details.Type == EventRecurringType.OneTime && Date == DateTime.MinValue)
                return Tuple.Create(false, "Date can not be empty");

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Details may be null here; its name then prints as empty.
        /// </summary>
        public override string ToString() => $"{Date} {Details?.Name} {Id}";

    }
}
