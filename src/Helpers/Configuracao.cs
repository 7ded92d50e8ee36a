/*
 * Reads the consumer's settings from the application configuration, looking each value up again on
 * every property access with no caching. String, integer and boolean settings go through three
 * helpers that substitute a default when a key is absent. Strings also fall back to the default
 * when empty. The connection string comes from the connection strings section rather than from app
 * settings, and DefaultLanguage is fixed in code.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Helpers
{
    public static class Configuracao
    {
        public static string ClientId
        {
            get { return GetString(ConfigurationManager.AppSettings["ClientId"], ""); }
           
        }
        public static string ClientSecret
        {
            get { return GetString(ConfigurationManager.AppSettings["ClientSecret"], ""); }
           
        }

        public static string StringDeConexao
        {
            // The default covers only an entry named default whose string is empty. With no such
            // entry the indexer returns null, and reading ConnectionString then throws.
            get { return GetString(ConfigurationManager.ConnectionStrings["default"].ConnectionString, ""); }
        }

        public static int TimeoutProcedure
        {
            get { return GetInt(ConfigurationManager.AppSettings["TimeoutProcedure"], 21600); }
        }

        public static int IntervaloEmHoras
        {
            get { return GetInt(ConfigurationManager.AppSettings["IntervaloEmHoras"], 24); }
        }

        public static int IntervaloEmHorasAP
        {
            get { return GetInt(ConfigurationManager.AppSettings["IntervaloEmHorasAP"], 4); }
        }

        public static int AnosAtualizacao
        {
            get { return GetInt(ConfigurationManager.AppSettings["AnosAtualizacao"], 1); }
        }

        public static int TimeoutSqlCommand
        {
            // Read from the TimeoutQuerySimple key, whose name differs from the property's.
            get { return GetInt(ConfigurationManager.AppSettings["TimeoutQuerySimple"], 7200); }
        }

        //########## EMAIL ##########

        public static string SmtpEmail
        {
            // Every string setting from here on is lowercased, the cookie name included, except
            // the passwords.
            get { return GetString(ConfigurationManager.AppSettings["SmtpEmail"], "smtp.mailgun.org").ToLower(); }
        }

        public static int SmtpPortaEmail
        {
            get { return GetInt(ConfigurationManager.AppSettings["SmtpPortaEmail"], 587); }
        }

        public static bool EmailEnableSsl
        {
            get { return GetBool(ConfigurationManager.AppSettings["EmailEnableSsl"], true); }
        }

        public static string SmtpEnvioEmail
        {
            get { return GetString(ConfigurationManager.AppSettings["SmtpEnvioEmail"], "suporte@mail.empresa.example").ToLower(); }
        }

        public static string SmtpEnvioSenha
        {
            get { return GetString(ConfigurationManager.AppSettings["SmtpEnvioSenha"], "<smtp-senha>"); }
        }

        public static List<string> Destinatarios
        {
            get
            {
                // The value is lowercased, then split on semicolons without trimming or dropping
                // blanks. An unset value yields a list holding one empty string, and "a;b;" yields
                // three entries, the last one empty.
                return GetString(ConfigurationManager.AppSettings["Destinatarios"], "").ToLower().Split(';').ToList();
            }
        }

        public static string Remetente
        {
            get { return GetString(ConfigurationManager.AppSettings["Remetente"], "suporte@empresa.example").ToLower(); }
        }


        public static string Cliente
        {
            get { return GetString(ConfigurationManager.AppSettings["Cliente"], "NãoDefinido").ToLower(); }
        }

        public static string NomeCliente
        {
            get { return GetString(ConfigurationManager.AppSettings["NomeCliente"], "NãoDefinido").ToLower(); }
        }

        public static string UrlPortalWeb
        {
            get { return GetString(ConfigurationManager.AppSettings["UrlPortalWeb"], "http://localhost").ToLower(); }
        }

        public static string LoginPortalWeb
        {
            get { return GetString(ConfigurationManager.AppSettings["LoginPortalWeb"], "admin").ToLower(); }
        }

        public static string SenhaPortalWeb
        {
            get { return GetString(ConfigurationManager.AppSettings["SenhaPortalWeb"], "<portal-senha>"); }
        }

        public static string FormsCookieNamePortalWeb
        {
            get { return GetString(ConfigurationManager.AppSettings["FormsCookieNamePortalWeb"], "EGURUPRODUTO").ToLower(); }
        }

        //########## Email ##########

        public static bool EnviarEmailExecucao
        {
            get { return GetBool(ConfigurationManager.AppSettings["EnviarEmailExecucao"], true); }
        }

        public static bool EnviarEmail
        {
            get { return GetBool(ConfigurationManager.AppSettings["EnviarEmail"], true); }
        }


        //########## Helpers ##########
        private static int GetInt(string value, int def)
        {
            // A missing key or a value that fails to parse falls back to the default.
            if (value == null) return def;
            int num;
            // For example, TimeoutProcedure set to "2h" still yields 21600, while "48" in an
            // integer key yields 48.
            return int.TryParse(value, out num) ? num : def;
        }

        internal static bool GetBool(string value, bool def)
        {
            if (value == null) return def;
            // Unlike the other helpers, a present value never falls back to the default. "yes" in
            // any letter case, or a value bool.TryParse reads as true, gives true; anything else,
            // an empty string included, gives false. So EnviarEmail set to "" yields false
            // although its default is true.
            return value.ToLowerInvariant() == "yes" || (bool.TryParse(value, out bool isset) && isset);
        }

        private static string PrintBool(bool value)
        {
            return value ? "yes" : "no";
        }

        private static string GetString(string value, string def)
        {
            // Null and empty both take the default, so a key set to "" behaves as if it were
            // absent.
            return string.IsNullOrEmpty(value) ? def : value;
        }

        /// <summary>
        /// This value is not read from configuration.
        /// </summary>
        public static string DefaultLanguage => "pt-BR";
    }
}
