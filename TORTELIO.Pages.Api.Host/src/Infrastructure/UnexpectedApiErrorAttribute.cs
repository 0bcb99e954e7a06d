using System;
using Microsoft.AspNetCore.Mvc.Filters;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Отмечает действие, у которого при неожиданной ошибке в теле ответа нужен не стандартный,
	/// а фиксированный код и текст. Фильтр кладёт себя в элементы контекста запроса, откуда
	/// обработка ошибок может взять этот текст вместо общего сообщения сервера.
	/// </summary>
	/// <param name="message">Текст сообщения.</param>
	/// <param name="code">Код ошибки.</param>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class UnexpectedApiErrorAttribute : Attribute, IResourceFilter
	{
		/// <summary>
		/// Ключ коллекции <c>HttpContext.Items</c>, куда фильтр кладёт найденную директиву.
		/// </summary>
		public const string ItemKey = "R7Pages.UnexpectedApiError";

		public UnexpectedApiErrorAttribute(string message, string code)
		{
			Message = message;
			Code = code;
		}

		/// <summary>
		/// Возвращает текст сообщения.
		/// </summary>
		public string Message { get; }

		/// <summary>
		/// Возвращает код ошибки.
		/// </summary>
		public string Code { get; }

		public void OnResourceExecuting(ResourceExecutingContext context)
		{
			if (context == null) throw new ArgumentNullException(nameof(context));
			// Resource filters run before model binding and the action, so the directive is
			// already in Items when an exception from either reaches error handling.
			context.HttpContext.Items[ItemKey] = this;
		}

		/// <summary>
		/// Nothing to undo after execution; the Items entry ends with the request.
		/// </summary>
		public void OnResourceExecuted(ResourceExecutedContext context)
		{
		}
	}

}
