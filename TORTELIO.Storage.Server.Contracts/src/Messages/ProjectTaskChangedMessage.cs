using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Оповещение о том, что задача каким-то образом изменилась.
	/// Например, по ней было добавлено примечание, или она была удалена
	/// </summary>
	public sealed class ProjectTaskChangedMessage
	{
		/// <summary>
		/// Вид примечания о творимых изменениях в задче: добавлено примечание, задача была удалена, статус и т.д.
		/// </summary>
		public ProjectTaskActivity ProjectTaskActivity { get; set; }

		/// <summary>
		/// Текущий вид задачи. Если задача была удалена, то будет NULL
		/// </summary>
		public ProjectTask ProjectTask { get; set; }

		/// <summary>
		/// Пользователь, который произвёл действия
		/// </summary>
		public User User { get; set; }

		/// <summary>
		/// Предыдущий вид задачи
		/// </summary>
		public ProjectTask OldProjectTask { get; set; }
	}
}
