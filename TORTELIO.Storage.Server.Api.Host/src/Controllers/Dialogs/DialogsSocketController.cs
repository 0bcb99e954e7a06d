/*
 * Serves one long-lived WebSocket per signed-in user. The request is checked, upgraded, wrapped in
 * a DialogSocket and added to the shared connection registry, where it stays while the receive
 * loop runs. Incoming frames are never parsed; they only refresh presence or trigger the closing
 * handshake. The finally block takes the socket back out of the registry on every exit path, so
 * the registry never keeps a socket whose loop has ended.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Storage.Server.Api.Host.Common;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Dialogs
{
    /// <summary>
    /// The dialogs socket (/api/v1/dialogs/ws): the signed-in user's socket joins the connection
    /// registry and receives the dialog events of that user until it closes. Every frame the
    /// client sends counts as presence.
    /// </summary>
    [Authorize]
    [Route("api/v1/dialogs")]
    public class DialogsSocketController : BaseController
    {
        private readonly DialogsSocketDependencies _dependencies;

        public DialogsSocketController(DialogsSocketDependencies dependencies)
        {
            _dependencies = dependencies ?? throw new ArgumentNullException(nameof(dependencies));
        }

        [HttpGet]
        [Route("ws")]
        public async Task Socket(CancellationToken cancellationToken)
        {
            var userId = UserId;
            // A missing user takes precedence over the socket check. An unauthenticated request
            // gets 401 even when it is not a socket request, and an authenticated plain HTTP
            // request gets 400.
            if (!HttpContext.WebSockets.IsWebSocketRequest || userId == null)
            {
                Response.StatusCode = userId == null ? StatusCodes.Status401Unauthorized : StatusCodes.Status400BadRequest;
                return;
            }

            using var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
            using var socket = new DialogSocket(userId.Value, webSocket);
            // The socket is registered only after the upgrade succeeds. The matching Remove sits
            // in finally, so it runs whether the loop ends by close, by error or by cancellation.
            _dependencies.Connections.Add(socket);
            try
            {
                // Frame contents are ignored, so a fixed 4096-byte buffer is enough; a larger
                // message just arrives over several ReceiveAsync calls.
                var buffer = new byte[4096];
                while (webSocket.State == WebSocketState.Open)
                {
                    // Presence is touched before each receive. It is therefore refreshed once on
                    // connect and then once after every frame, whatever the frame's type.
                    await _dependencies.People.TouchAsync(userId.Value, cancellationToken).ConfigureAwait(false);
                    var received = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        // Answering the client's close moves the state away from Open, which ends
                        // the loop. CancellationToken.None lets this reply go out even when the
                        // request token has fired.
                        await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // Client disconnects and cancelled requests are expected endings, so they are
                // logged at information level rather than rethrown.
                _dependencies.Logger.LogInformation("Dialogs socket of user {UserId} closed: {Reason}", userId, ex.Message);
            }
            finally
            {
                _dependencies.Connections.Remove(socket);
            }
        }
    }
}
