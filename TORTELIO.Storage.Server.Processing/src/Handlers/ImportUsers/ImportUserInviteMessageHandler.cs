/*
 * Sends an import invitation e-mail: Handle loads the message text for a configured template key
 * and publishes a SendEmailMessage on the RabbitMQ bus to the address in the message. The template
 * key and the subject are read once in the constructor, with "ImportInvite" and an empty subject
 * as defaults. Any failure is logged with the user id and rethrown, so the failure reaches the
 * message infrastructure.
 */
using System;
using Bralanor.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Bralanor.Msa.Common.Extensions;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Services;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
   public class ImportUserInviteMessage
   {
      /// <summary>
      /// Used only in the error log.
      /// </summary>
      public long UserId { get; set; }

      public string Email { get; set; }
   }
   public class ImportUserInviteMessageHandler : IMessageHandler<ImportUserInviteMessage>
   {
      private readonly ILogger _logger;

      private readonly IBusManager _busManager;

      private readonly IMessageSettingsService _messageSettingsService;

      private readonly string _templateKey;

      private readonly string _subject;

      public ImportUserInviteMessageHandler
         (ISingleRmqBus busManager, IMessageSettingsService messageSettingsService, ILoggerFactory loggerFactory,
          ISettings settings)
      {
         _busManager = busManager;
         _messageSettingsService = messageSettingsService;
         _logger = loggerFactory.CreateLogger<ImportUserInviteMessageHandler> ();
         // Read once per handler instance, so a settings change takes effect only in a new
         // instance.
         _templateKey = settings
            .As ()
            .GetAttStrValue ("templateKey", "ImportInvite");
         _subject = settings
            .As ()
            .GetAttStrValue ("subject", "");
      }

      public void Handle (ImportUserInviteMessage message)
      {
         try
         {
            // The text is sent as stored; nothing user-specific is filled into it here.
            var body = _messageSettingsService.Get (_templateKey);
            _busManager.Publish (new SendEmailMessage
            {
               Subject = _subject,
               ToEmail = message.Email,
               TextBody = body
            });
         }
         catch (Exception e)
         {
            _logger.LogError (e, $"Forming export invocation error for user {message.UserId}  {e.Message}");
            // The exception is rethrown after logging, so the failure is not hidden.
            throw;
         }
      }
   }
}
