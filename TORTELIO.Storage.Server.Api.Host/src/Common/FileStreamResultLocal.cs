/*
 * Gives file stream results a type of their own so that MVC can resolve a typed executor for them.
 * Each result is then handed to the framework's file stream writing without any change.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
	/// <summary>
	/// A file stream result written by its own registered executor (Startup).
	/// </summary>
	public class FileStreamResultLocal : FileStreamResult
	{
		public FileStreamResultLocal(Stream fileStream, string contentType) : base(fileStream, contentType)
		{
		}
	}

	public class FileStreamResultExecutorLocal : FileStreamResultExecutor, IActionResultExecutor<FileStreamResultLocal>
	{
		public FileStreamResultExecutorLocal(ILoggerFactory loggerFactory) : base(loggerFactory)
		{
		}

		/// <summary>
		/// Satisfies the typed executor interface. Because the result derives from
		/// FileStreamResult, the base executor's writing is reused as it is.
		/// </summary>
		public Task ExecuteAsync(ActionContext context, FileStreamResultLocal result) => base.ExecuteAsync(context, result);
	}
}
