/*
 * Keeps one TCP client container per user jid. Add validates the token through the auth token
 * service, loads the user by the token's user id, and stores a new container under that user's
 * jid. Get and Send look containers up by jid, and Start, Stop and Dispose walk every stored
 * container. The map is a plain Dictionary with no lock of its own.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.ChatServer.Services
{
    public sealed class TcpClientRegistry : ITcpClientRegistry, IDisposable
    {
        private readonly IAuthTokenService _authTokenService;
        private readonly IUserRepository _userRepository;

        private readonly Dictionary<string, TcpChatClientContainer> _clientsList =
            new Dictionary<string, TcpChatClientContainer>();

        public TcpClientRegistry(
            IAuthTokenService authTokenService,
            IUserRepository userRepository)
        {
            _authTokenService = authTokenService;
            _userRepository = userRepository;
        }

        public TcpChatClientContainer Add(TcpClient client, string token,
            IMessageProcessingService messageProcessingService)
        {
            // An invalid token yields null, and nothing is stored or replaced.
            var validToken = _authTokenService.GetValidToken(token);
            if (validToken == null)
            {
                return null;
            }

            var userModel = _userRepository.Get(validToken.UserId);
            var conn = new TcpChatClientContainer(client, userModel, messageProcessingService);
            // A new login for a jid that is already stored replaces the old entry. The old
            // container is stopped and its socket closed if still connected, then removed, so that
            // Dictionary.Add below does not throw on a duplicate key.
            if (_clientsList.ContainsKey(userModel.Jid))
            {
                var connv = _clientsList[userModel.Jid];
                if (connv.Client.Connected)
                {
                    connv.Stop();
                    connv.Client.Close();
                }

                _clientsList.Remove(userModel.Jid);
            }

            _clientsList.Add(userModel.Jid, conn);
            return conn;
        }

        public TcpChatClientContainer Get(string key)
        {
            // Unknown keys give null instead of throwing KeyNotFoundException.
            if (_clientsList.ContainsKey(key))
            {
                return _clientsList[key];
            }

            return null;
        }

        public void Send(string key, byte[] bytes)
        {
            if (_clientsList.ContainsKey(key))
            {
                _clientsList[key].Broadcast(bytes);
            }
        }

        public void Start()
        {
            foreach (var client in _clientsList)
            {
                client.Value.Start();
            }
        }

        public void Stop()
        {
            foreach (var client in _clientsList)
            {
                client.Value.Stop();
            }
        }


        public void Dispose()
        {
            foreach (var registryValue in _clientsList.Values)
            {
                // Only the sockets are disposed; the containers are not stopped here.
                registryValue.Client?.Dispose();
            }
        }
    }
}
