/*
 * Registers WebSocket connections per user. Add validates the token and wraps the socket with its
 * user in Get. Register then files the wrapper in the container kept for the user's jid, or for
 * the device uid when there is no user, creating that container on first use. Send broadcasts
 * through the container stored under the given key, while Stop and Dispose stop every container.
 */
using System;
using System.Collections.Concurrent;
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Dal.Auth;
using System.Net.WebSockets;

namespace TORTELIO.Storage.Server.ChatServer.Web
{
    /// <summary>
    /// Keeps one WsChatClientContainer per user jid, so all sockets of a user share one container.
    /// </summary>
    public sealed class WsClientRegistry : IWsClientRegistry,IDisposable
    {
        private readonly IAuthTokenService _authTokenService;
        private readonly IUserRepository _userRepository;
        private readonly ILocalLogger _localLogger;

        private readonly ConcurrentDictionary<string, WsChatClientContainer> _clientsList =
            new ConcurrentDictionary<string, WsChatClientContainer>();

        public WsClientRegistry(
            IAuthTokenService authTokenService,
            IUserRepository userRepository,
            ILocalLogger localLogger)
        {
            _authTokenService = authTokenService;
            _userRepository = userRepository;
            _localLogger = localLogger;
        }

        public WebSocketContainer Add(WebSocket client, string token, IWsMessageProcessingService messageProcessingService)
        {
            // This returns null for an invalid token, so Add returns null without registering
            // anything.
            var webSocketClient = Get(token, client,messageProcessingService);

            if (webSocketClient == null)
                return null;

            Register(client, webSocketClient, messageProcessingService);

            return webSocketClient;
        }

        public WebSocketContainer Register(WebSocket client, WebSocketContainer webSocketClient, IWsMessageProcessingService messageProcessingService)
        {
            var userEntity = webSocketClient.User;
            // This falls back to DeviceUid when the wrapper has no user; if both are null, the
            // ConcurrentDictionary calls throw ArgumentNullException.
            var key = userEntity?.Jid ?? webSocketClient.DeviceUid;
            WsChatClientContainer clientContainer = null;
            // TryGetValue first avoids building a container when one already exists. If two
            // callers race, GetOrAdd keeps one container and the other new one is discarded; it
            // was never started, so it runs no tasks.
            if (!_clientsList.TryGetValue(key, out clientContainer))
            {
                clientContainer = _clientsList.GetOrAdd(key,
                    new WsChatClientContainer(userEntity, messageProcessingService, _localLogger));
            }

            clientContainer.Add(webSocketClient);
            return webSocketClient;
        }

        public WebSocketContainer Get(string token, WebSocket client, IWsMessageProcessingService messageProcessingService)
        {
            // An invalid token gives null here and no wrapper is created.
            var validToken = _authTokenService.GetValidToken(token);
            if (validToken == null)
            {
                return null;
            }

            var userModel = _userRepository.Get(validToken.UserId);
            return new WebSocketContainer(client, userModel, 24);
        }

        public WebSocketContainer Get(string key)
        {
            return null;
        }

        /// <summary>
        /// Broadcasts to all connections of the user whose jid is the key; unknown keys are
        /// ignored and errors only printed.
        /// </summary>
        public void Send(string key, byte[] bytes)
        {
            try
            {
                if (_clientsList.TryGetValue(key, out var client))
                {
                    client.Broadcast(bytes);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public void Stop()
        {
            // Each container disposes its connections but stays in the map, so a later Register
            // for the same key reuses it and restarts its loops.
            foreach (var client in _clientsList)
            {
                client.Value.Stop();
            }
        }

        public void Dispose()
        {
            // Does the same as Stop; the containers are neither disposed nor removed.
            foreach (var registryValue in _clientsList.Values)
            {
                registryValue.Stop();
            }
        }
    }
}
