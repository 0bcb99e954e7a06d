using System;

namespace TORTELIO.Storage.Server.Contracts.Entities.Calendar
{
	///<summary>
	/// Календарь
	///</summary>
	public  class Calendar
	{
		/// <summary>
		/// ID записи
		/// </summary>
		public  long Id { get; set; }

		/// <summary>
		/// Название календаря
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Короткое название календаря
		/// </summary>
		public string ShortName { get; set; }

		/// <summary>
		/// ИД аватара настройки
		/// </summary>
		public long? ImageId { get; set; }

		/// <summary>
		/// Цвет календаря
		/// </summary>
		public string Color { get; set; }

		/// <summary>
		/// Цвет заднего фона для рабочего времени
		/// </summary>
		public string BackColor { get; set; }

		/// <summary>
		/// Cab id
		/// </summary>
		public int CustomerId { get; set; }

		/// <summary>
		/// ИД владельца календаря
		/// </summary>
		public long OwnerId { get; set; }

		/// <summary>
		/// Тип записи: календарь, ресурс, предприятие
		/// </summary>
		public CalendarType Type { get; set; }

		/// <summary>
		/// Состояние записи: активна, удалена, неактивна
		/// </summary>
		public CalendarStatus Status { get; set; }

		/// <summary>
		/// Глобальный UID CalDav
		/// </summary>
		public string Uid { get; set; }

		/// <summary> 
		/// Идентификатор часового пояса календаря
		/// </summary>
		public long? TimezoneId { get; set; }

		/// <summary>
		/// Период отображения событий в календаре
		/// </summary>
		public CalendarViewPeriod ViewPeriod { get; set; }

		/// <summary>
		/// Последнее изменение
		/// </summary>
		public DateTime? Timestamp { get; set; }

		/// <summary>
		/// Ссылка на webdav ресурс репозитория календаря
		/// </summary>
		public string Url { get; set; }
	}
}
