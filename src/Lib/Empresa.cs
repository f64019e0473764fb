/*
 * Keeps the company settings as an object parsed from JSON. They are loaded from the store when
 * the type is first used, then replaced either by content passed in or by content fetched from the
 * server with the stored token.
 */
using System;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Velsavo.Lib.DB;
using Velsavo.Lib.Log;

namespace Velsavo.Lib.Entity
{
    /// <summary>
    /// The company settings, kept in the store as the JSON text the server sent.
    /// </summary>
    public class Empresa
    {
        public string nome;

        public static Empresa current = Parse(VelsavoDB.Read("empresa"));

        private static Empresa Parse(string content)
        {
            return content == null ? null : new JavaScriptSerializer().Deserialize<Empresa>(content);
        }

        public static void UpdateConfig(string content)
        {
            // Parsing comes first, so content that fails to parse throws before anything is
            // stored.
            current = Parse(content);
            VelsavoDB.Write("empresa", content);
        }

        public static void CheckForConfigUpdate()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    UpdateConfig(client.DownloadString(string.Format(Settings.URL_EMPRESA_CONFIG, VelsavoDB.token)));
                }
                LogUtil.Info("Configuração da empresa atualizada");
            }
            catch (Exception e)
            {
                // On failure current keeps its previous value.
                LogUtil.Error("Erro ao atualizar a configuração da empresa", e);
            }
        }
    }
}
