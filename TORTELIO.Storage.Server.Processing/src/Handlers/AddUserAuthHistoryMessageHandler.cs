/*
 * Records one authentication event per message: the message fields go into an AuthUserAction, a
 * non-empty user agent is parsed for OS, browser and a phone-or-PC guess, and the record is added
 * through the repository. Only for a log-in event is a UserActivityCalculateMessage then published
 * for the same user, after the record is added.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Messages;
using System;
using UAParser;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public class AddUserAuthHistoryMessageHandler : IMessageHandler<AddUserAuthHistoryMessage>
    {
        private readonly IAuthUserActionsRepository _authUserActionsRepository;
        private readonly ISingleRmqBus _bus;

        public AddUserAuthHistoryMessageHandler(IAuthUserActionsRepository authUserActionsRepository
            ,ISingleRmqBus bus)
        {
            _authUserActionsRepository = authUserActionsRepository;
            _bus = bus;
        }

        public void Handle(AddUserAuthHistoryMessage message)
        {
            var userAction = new AuthUserAction
            {
                Ip = message.Ip,
                UserId = message.UserId,
                Login = message.Login,
                Date = message.Date,
                AuthActionType = message.AuthActionType
            };

            // With a null or empty user agent, Os, Browser and DeviceType keep whatever defaults
            // AuthUserAction gives them.
            if (!string.IsNullOrEmpty(message.UserAgent))
            {
                var clientInfo = Parser.GetDefault().Parse(message.UserAgent);
                userAction.Os = clientInfo.OS.ToString();
                userAction.Browser=clientInfo.UA.ToString();
                // Upper-casing makes the test case-insensitive, so "Mobile" anywhere in the string
                // gives Phone; any agent without that word counts as PC.
                userAction.DeviceType = message.UserAgent.ToUpper().Contains("MOBILE")
                    ? DeviceKindType.Phone
                    : DeviceKindType.PC;
            }

            _authUserActionsRepository.Add(userAction);
            if (message.AuthActionType == AuthActionType.LogIn)
            {
                _bus.Publish(new UserActivityCalculateMessage
                {
                    UserId = message.UserId,
                });
            }
        }
    }
}
