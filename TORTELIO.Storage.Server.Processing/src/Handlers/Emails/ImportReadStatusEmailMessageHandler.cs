/*
 * Reconciles unread mail against a second mail store and marks messages as read locally when that
 * store shows them read or removed. Handle walks the batch and looks up each unread item in the
 * other store. It collects ids to mark as read and ids to delete, then applies both lists for one
 * owner and folder taken from the batch. Removed messages are also deleted by Uid unless they are
 * already in the user's Trash folder. A MySQL connection failure switches the handler off for the
 * rest of its lifetime, and every error is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Import;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Processing.Handlers.Emails
{
    public sealed class ImportReadStatusEmailMessageHandler : IMessageHandler<MarkAsReadEmailMessage>
    {
        private readonly ICommunityServerRepository _communityServerRepository;
        private readonly IEmailMessageRepository _emailMessageRepository;
        private readonly IUserRepository _userRepository;
        private readonly IEmailFolderService _emailFolderService;
        private readonly IEmailService _emailService;

        private readonly ILogger _logger;

        /// <summary>
        /// Set only in the MySqlException catch. Once it is true, Handle returns before that catch
        /// can run again, so nothing in this class clears it.
        /// </summary>
        private bool _stopProcessing;

        public ImportReadStatusEmailMessageHandler(ICommunityServerRepository communityServerRepository, IEmailMessageRepository emailMessageRepository, IUserRepository userRepository, IEmailFolderService emailFolderService, IEmailService emailService, ILoggerFactory loggerFactory)
        {
            _communityServerRepository = communityServerRepository;
            _emailMessageRepository = emailMessageRepository;
            _userRepository = userRepository;
            _emailFolderService = emailFolderService;
            _emailService = emailService;

            _logger = loggerFactory.CreateLogger("ImportReadStatusEmailMessageHandler");
        }

        public void Handle(MarkAsReadEmailMessage message)
        {
            if (_stopProcessing)
            {
                _logger.LogWarning("Processing stopped");
                return;
            }

            if (message.Items == null)
                return;

            try
            {
                _logger.LogInformation($"Mark as read: {message.Items.Count}");

                var ids = new List<long>(message.Items.Count);
                var removedIds = new List<long>(message.Items.Count);
                // Both values are overwritten by every qualifying item, so the owner and folder of
                // the last unread item with a non-zero id apply to the whole batch. If no item
                // qualifies, both stay 0.
                long folderId = 0;
                long ownerId = 0;

                foreach (var messageId in message.Items)
                {
                    // Items that are already read, or that have id 0, are ignored entirely and do
                    // not affect the folder or the owner.
                    if (!messageId.WasRead && messageId.Id != 0)
                    {
                        folderId = messageId.FolderId;
                        ownerId = messageId.OwnerId;

                        // The other store is queried by first recipient, Uid and MD5. When To is
                        // empty, FirstOrDefault passes the default value.
                        var csMessage = _communityServerRepository.GetEmailMessageInfo(messageId.To.FirstOrDefault(), messageId.CsUid, messageId.CsMd5);

                        // Messages at least two years old are marked read without checking the
                        // lookup result. For example, an item dated three years ago goes into ids
                        // even if the other store has no record of it.
                        if (messageId.Date != null && messageId.Date.Value <= DateTime.UtcNow.AddYears(-2))
                        {
                            ids.Add(messageId.Id);
                            continue;
                        }

                        if (csMessage != null)
                        {
                            // A removed message goes into both lists: it is marked read, and later
                            // deleted unless it is already in Trash.
                            if (csMessage.IsRemoved == 1)
                            {
                                ids.Add(messageId.Id);
                                removedIds.Add(messageId.Id);
                            }
                            else
                            {

                                // Only an Unread value of 0 counts as read. Any other value leaves
                                // the item unread and only logs a warning.
                                if (csMessage.Unread == 0)
                                {
                                    _logger.LogInformation($"Was changed read state: OwnerId:{messageId.OwnerId};FolderId:{messageId.FolderId};Id:{messageId.Id}");
                                    ids.Add(messageId.Id);
                                }
                                else
                                {
                                    _logger.LogWarning($"Email message Was not read OwnerId:{messageId.OwnerId}; {messageId.CsMd5};{messageId.Id}");
                                }
                            }
                        }
                        else
                        {
                            _logger.LogWarning($"Email message Not found OwnerId:{messageId.OwnerId};{messageId.CsMd5};{messageId.Id}");
                        }
                    }
                }

                // The user is loaded once, for the owner id left by the loop.
                var user = _userRepository.Get(ownerId);

                if (ids.FastAny())
                    _emailService.MarkAsRead(ids.ToArray(), folderId, user, true);
                if (removedIds.FastAny())
                {
                    var trash = _emailFolderService.GetEmailFolders(EmailFolderType.Trash, user).FirstOrDefault();
                    // Removed messages already in the Trash folder are dropped, and the rest are
                    // deleted by Uid from the batch folder.
                    var items = _emailMessageRepository.Get(removedIds).Where(x => x.FolderId != trash.Id).ToList().Select(x => x.Uid).ToList();
                    if (items.FastAny())
                        _emailService.DeleteUids(items, folderId, user);
                }
            }
            catch (MySqlException ex)
            {
                // Only an error message containing the connection-failure text sets the flag. Any
                // other MySQL error leaves it false.
                _stopProcessing = ex.Message.Contains("Unable to connect to any of the specified MySQL");
                _logger.LogError(ex, ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }
    }
}
