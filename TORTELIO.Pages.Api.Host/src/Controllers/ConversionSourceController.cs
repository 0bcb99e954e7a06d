/*
 * Serves a stored source file for document conversion by its token. The token is looked up in the
 * conversion source store, the request is logged with a shortened token, and the bytes are
 * returned as a download, or 404 when the store has nothing for it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Pages.Service.Conversion;

namespace TORTELIO.Pages.Api.Host.Controllers
{
	/// <summary>
	/// Источник для конвертации документов: Document Server скачивает исходный файл
	/// по ссылке с токеном. Путь публичный; по неизвестному или истёкшему токену возвращается 404.
	/// </summary>
	[ApiController, Route("v1/conversion/source")]
	public sealed class ConversionSourceController : ControllerBase
	{
		readonly IConversionSourceStore _sources;
		readonly ILogger<ConversionSourceController> _logger;

		public ConversionSourceController(IConversionSourceStore sources, ILogger<ConversionSourceController> logger)
		{
			_sources = sources;
			_logger = logger;
		}

		[HttpGet("{token}")]
		public IActionResult Get(string token)
		{
			var source = _sources.Get(token);
			// Only the first six characters plus an ellipsis reach the logs, so "abcdef123" is
			// logged as "abcdef…"; a null token or one shorter than six characters is logged
			// unchanged.
			var masked = token == null || token.Length < 6 ? token : token.Substring(0, 6) + "…";
			if (source == null)
			{
				_logger.LogWarning("Document Server запросил исходный файл по неизвестной или истёкшей ссылке {Token} с {RemoteIp}",
					masked, HttpContext.Connection.RemoteIpAddress);
				return NotFound();
			}
			_logger.LogInformation("Document Server скачивает исходный файл «{FileName}» ({Bytes} байт) по ссылке {Token} с {RemoteIp}, User-Agent: {UserAgent}",
				source.FileName, source.Content.Length, masked, HttpContext.Connection.RemoteIpAddress,
				Request.Headers["User-Agent"].ToString());
			// no-store asks clients and proxies not to keep a copy of the file bytes.
			Response.Headers["Cache-Control"] = "no-store";
			return File(source.Content, "application/octet-stream", source.FileName);
		}
	}
}
