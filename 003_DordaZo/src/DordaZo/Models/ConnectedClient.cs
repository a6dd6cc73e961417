using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace DordaZo.Models
{
    /// <summary>
    /// One websocket connection; the id and socket are fixed at construction, while the user name
    /// can be reassigned.
    /// </summary>
    public class ConnectedClient
    {
        public ConnectedClient(int socketId, string user, WebSocket socket)
        {
            this.SocketId = socketId;
            this.SocketUser = user;
            this.Socket = socket;
        }

        public int SocketId { get; private set; }

        public WebSocket Socket { get; private set; }

        public string? SocketUser { get; set; }

        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Sends on this client's socket one message at a time: a websocket takes no second send
        /// while one is under way, and several connections' loops may send to the same client.
        /// </summary>
        public async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
        {
            await sendLock.WaitAsync(cancellationToken);
            try { await Socket.SendAsync(buffer, messageType, endOfMessage, cancellationToken); }
            finally { sendLock.Release(); }
        }
    }
}
