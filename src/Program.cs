/*
 * Keeps one Velsavo instance per Windows session, reads the command-line flags and runs the main
 * form. ProgramWS keeps a WebSocket open to the server using the stored token, reads JSON messages
 * and acts on the "autoupdate" and "empresaconfig" commands. When WebSockets are not supported, it
 * instead polls for updates once an hour. The static flags isRunning and isSupported, plus the
 * form captured by RunWebSocket, are shared between the loop and the handlers in Connect and
 * Receive. RunWebSocket must be called before Connect or Receive, since both use _form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using Velsavo.Lib.Log;
using Velsavo.Lib.DB;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Text;
using Velsavo.Lib;
using System.Net;
using System.Web.Script.Serialization;
using System.IO;

namespace Velsavo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool background = false;
            Dictionary<string, string> arguments = new Dictionary<string, string>();

            // Background mode is set only when the first argument is exactly "background", and
            // then no key=value arguments are parsed.
            if (args.Length > 0 && args[0].Equals("background"))
            {
                background = true;
            }
            else if (args.Length > 0)
            {
                arguments = ResolveArguments(args);
            }

            Process currentProcess = Process.GetCurrentProcess();

            try
            {
                // Kills every other process of this name in the current session, so the newest
                // launch survives; processes in other sessions are left alone. If listing or
                // killing fails, the user is asked to run as administrator and no form is shown.
                Process[] procs = Process.GetProcessesByName("Velsavo");

                foreach (Process p in procs)
                {
                    if (p.Id != currentProcess.Id && p.SessionId == currentProcess.SessionId)
                    {
                        LogUtil.Debug(string.Format("Apaga processo session id {0}", p.SessionId));
                        p.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("Apagar processos", ex);
                MessageBox.Show("Execute o velsavo como administrador", "Atenção", MessageBoxButtons.OK);
                Application.Exit();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // On suspend the message loop is told to exit, which ends Application.Run.
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    Application.Exit();
                    LogUtil.Warn("Suspended");
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    LogUtil.Warn("Resumed");
                }
            };

            FormVelsavo form = new FormVelsavo();
            form.background = background;

            // A token argument forces background mode whatever the first argument was, and the
            // token reaches the form before its message loop starts.
            if (arguments.ContainsKey("token"))
            {
                form.background = true;
                form.SetTokenGPO(arguments["token"]);
            }

            Application.Run(form);
        }

        private static Dictionary<string, string> ResolveArguments(string[] args)
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>();

            if (args.Length >= 1)
            {
                foreach (string arg in args)
                {
                    // Requiring idx > 0 skips plain flags and "=x" (empty key). The value keeps
                    // any later '=', and a repeated key overwrites the earlier one: "token=a
                    // token=b=c" gives token = "b=c".
                    int idx = arg.IndexOf('=');
                    if (idx > 0)
                    {
                        arguments[arg.Substring(0, idx)] = arg.Substring(idx + 1);
                    }
                }
            }

            return arguments;
        }
    }

    public class ProgramWS
    {
        /// <summary>
        /// Once isSupported turns false, nothing shown sets it back, so the process stays in
        /// polling mode.
        /// </summary>
        public static bool isRunning = false;
        public static bool isSupported = true;
        private static FormVelsavo _form = null;

        public static void RunWebSocket(FormVelsavo form)
        {
            _form = form;
            isRunning = true;
            // With no token it retries every 5 s. With a token it makes one blocking connection
            // attempt per pass, where Wait returns only after the socket closes or fails. When
            // unsupported it sleeps an hour and then checks for updates.
            do
            {
                if (!string.IsNullOrEmpty(VelsavoDB.token))
                {
                    if (isSupported)
                    {
                        Connect(string.Format(Settings.URL_WEBSOCKET_PROGRAM, VelsavoDB.token)).Wait();
                    }
                    else
                    {
                        Thread.Sleep(3600000);
                        AutoUpdate.ServiceUpdate.CheckForUpdate(1);
                        Velsavo.Lib.Entity.Empresa.CheckForConfigUpdate();
                        _form.UpdateTray();
                    }
                }
                else
                {
                    Thread.Sleep(5000);
                }
            }
            while (isRunning);
        }

        /// <summary>
        /// Counts failed connection attempts and wraps at 720, so the company refresh runs on the
        /// 1st, 721st, 1441st failure and so on.
        /// </summary>
        static int count = 0;

        static async Task Connect(string uri)
        {
            ClientWebSocket webSocket = null;
            try
            {
                webSocket = new ClientWebSocket();

                // The Windows login credentials are sent both to the server and to the default
                // proxy.
                webSocket.Options.UseDefaultCredentials = true;
                webSocket.Options.Credentials = CredentialCache.DefaultCredentials;
                webSocket.Options.Proxy = WebRequest.DefaultWebProxy;
                webSocket.Options.Proxy.Credentials = CredentialCache.DefaultCredentials;

                await webSocket.ConnectAsync(new Uri(uri), CancellationToken.None);

                LogUtil.Info("Conectou websocket");

                await Receive(webSocket);
            }
            catch (PlatformNotSupportedException)
            {
                isSupported = false;
            }
            catch (ThreadAbortException)
            {
                // A thread abort ends the outer loop instead of triggering a reconnect.
                isRunning = false;
            }
            catch (Exception e)
            {
                LogUtil.Error("Erro Conectar WebSocket", e);
                Thread.Sleep(10000);
                
                // atualiza empresa as cada 2 horas
                if (count == 0)
                {
                    Velsavo.Lib.Entity.Empresa.CheckForConfigUpdate();
                    _form.UpdateTray();
                    count++;
                }
                else
                {
                    count++;
                }
                
                // 720 failures × 10 s sleep ≈ 7200 s, not counting connect time, which is the
                // two-hour refresh spacing.
                if (count == 720)
                {
                    count = 0;
                }
            }
            finally
            {
                if (webSocket != null)
                {
                    // Disposed in every outcome, so each reconnect starts with a fresh socket.
                    webSocket.Dispose();
                }
            }
        }

        private static async Task Receive(ClientWebSocket webSocket)
        {
            // A message longer than 2048 bytes arrives over several reads, and the pieces are
            // joined in ms until EndOfMessage.
            var buffer = new ArraySegment<byte>(new byte[2048]);

            do
            {
                using (var ms = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await webSocket.ReceiveAsync(buffer, CancellationToken.None);
                        ms.Write(buffer.Array, buffer.Offset, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // A close frame ends Receive normally; Connect then returns and the outer loop
                    // reconnects.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    ms.Seek(0, SeekOrigin.Begin);

                    using (var reader = new StreamReader(ms, Encoding.UTF8))
                    {
                        string json = await reader.ReadToEndAsync();
                        // Expects a top-level JSON object; the cast to a dictionary assumes an
                        // object rather than an array or a scalar.
                        Dictionary<string, object> data = (Dictionary<string, object>)new JavaScriptSerializer().Deserialize(json, typeof(object));

                        if (data.ContainsKey("command"))
                        {

                            // Unknown commands, or messages without "command", are only logged.
                            if (data["command"].ToString().Equals("autoupdate"))
                            {
                                AutoUpdate.ServiceUpdate.CheckForUpdate(2);
                            }
                            else if (data["command"].ToString().Equals("empresaconfig"))
                            {
                                // An "empresaconfig" message must also carry a "content" key.
                                Velsavo.Lib.Entity.Empresa.UpdateConfig(data["content"].ToString());
                                _form.UpdateTray();
                            }
                        }

                        LogUtil.Info(json);
                    }
                }
            } while (true);
        }
    }
}
