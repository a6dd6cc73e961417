/*
 * Fixed timing values: one interval in seconds, two in milliseconds.
 */
namespace WebSocketService.Helpers
{
    public static class Constants
    {
        public const int TIMESTAMP_INTERVAL_SEC = 15;
        public const int BROADCAST_TRANSMIT_INTERVAL_MS = 250;
        public const int CLOSE_SOCKET_TIMEOUT_MS = 2500;
    }
}
