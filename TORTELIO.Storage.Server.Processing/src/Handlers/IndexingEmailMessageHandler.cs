/*
 * Passes a batch of email items from an indexing message to the email search service, logging the
 * count before and after.
 */
using System;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Services.Impl.Contacts;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
	public sealed class IndexingEmailMessageHandler : IMessageHandler<IndexingEmailMessage>
	{
		private readonly ISearchEmailService _searchEmailService;
		private readonly ILogger _logger;

		public IndexingEmailMessageHandler(ISearchEmailService searchEmailService,
			ILoggerFactory loggerFactory)
		{
			_logger = loggerFactory.CreateLogger("IndexingEmailMessageHandler");
			_searchEmailService = searchEmailService;
		}

		public void Handle(IndexingEmailMessage message)
		{
			// A message without items is dropped silently, with nothing logged.
			if (message.Items == null)
				return;
			try
			{
				_logger.LogInformation($"Email indexing count: {message.Items.Count}");
				// The whole batch goes in one call; any failure is logged and rethrown so the
				// messaging layer sees it.
				_searchEmailService.Indexing(message.Items);
				_logger.LogInformation($"Email indexed count: {message.Items.Count}");
			}
			catch (Exception e)
			{
				_logger.LogError(e, e.Message);
				throw;
			}
		}
	}
}
