/*
 * Compares the version text the server publishes with this assembly's version. When the server's
 * version is higher, it downloads the setup to the temp folder and starts it. Any failure ends in
 * a log entry instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using Velsavo.Lib;
using Velsavo.Lib.Log;

namespace Velsavo.AutoUpdate
{
    public static class ServiceUpdate
    {
        /// <param name="origem">1: the hourly poll; 2: the server's command.</param>
        public static void CheckForUpdate(int origem)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Trim drops a trailing newline that Version would reject. Text that cannot be
                    // parsed throws and ends in the catch.
                    Version latest = new Version(client.DownloadString(Settings.URL_UPDATE_VERSION).Trim());
                    Version running = Assembly.GetExecutingAssembly().GetName().Version;
                    LogUtil.Info(string.Format("Verifica atualização (origem {0}): versão {1}, servidor {2}", origem, running, latest));

                    if (latest > running)
                    {
                        // The setup's new copy closes this one when it starts.
                        string setup = Path.Combine(Path.GetTempPath(), "VelsavoSetup.exe");
                        client.DownloadFile(Settings.URL_UPDATE_SETUP, setup);
                        LogUtil.Info("Inicia instalação " + setup);
                        Process.Start(setup);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("Erro ao atualizar", e);
            }
        }
    }
}
