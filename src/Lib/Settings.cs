using System.Configuration;

namespace Velsavo.Lib
{
    public static class Settings
    {
        // Host and port of the server, from appSettings "server" in Velsavo.exe.config.
        public static string server = ConfigurationManager.AppSettings["server"] ?? "127.0.0.1:8090";

        /// <summary>
        /// Recomputed on every read, so changing server redirects later requests. {0} is left for
        /// the token.
        /// </summary>
        public static string URL_WEBSOCKET_PROGRAM => "ws://" + server + "/program?token={0}";
        public static string URL_EMPRESA_CONFIG => "http://" + server + "/empresa?token={0}";
        public static string URL_UPDATE_VERSION => "http://" + server + "/update/version";
        public static string URL_UPDATE_SETUP => "http://" + server + "/update/setup";
    }
}
