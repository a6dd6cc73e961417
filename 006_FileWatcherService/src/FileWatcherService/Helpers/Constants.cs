/*
 * Process-wide static values: the shared WebSocket and its connection flag used by
 * WSClientService, the message-service address, hex key and IV constants, and the list of
 * reference file names.
 */
using FileWatcherService.Models;
using System;
using WebSocketSharp;

namespace FileWatcherService.Helpers
{
    public static class Constants
    {
        public static WebSocket ws;
        public const string oracleRawPrivateKey = "YOUR_PRIVATE_KEY_HEX";
        public const string oracleRawSharedIV = "YOUR_SHARED_IV_HEX";
        public static string WSURL = Utility.getURL("MessageService").Replace("http", "ws");
        public static bool isConnected = false;
        public static string[] RefFileList = { "cst_cntr.txt", "imp_id.txt", "imp_item.txt", "imp_loc.txt", "prod_uom.txt", "product.txt", "str_loc.txt" };
    }
}
