/*
 * Command marked obsolete whose Execute and Dispose do nothing; the constructor only stores the
 * user repository and the bus, keeping the bus through its IBusManager type.
 */
using System;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    [Obsolete("Old")]
    public class CalculateUserSpaceCommand: ICommand
    {
        private readonly IUserRepository _userRepository;
        private readonly IBusManager _busManager;
        
        public CalculateUserSpaceCommand(IUserRepository userRepository, ISingleRmqBus bus)
        {
            _userRepository = userRepository;
            _busManager = bus;
        }
        
        public void Execute()
        {
        }

        public void Dispose()
        {
        }
    }
}
