using System.Net.WebSockets;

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
    }
}
