using Dapper;
using System;
using System.Configuration;
using System.Data.SqlClient;
using br.ixvanor.produto.core.infra.GeradorDeExcecao;

namespace br.ixvanor.produto.mensagens.consumidor.Servicos
{
    public class Utilitario
    {
        public Utilitario()
        {
        }
        /// <summary>
        /// Realiza o update da URL da WEBAPI na tabela [Configuracao], para que 
        /// com isso o redirecionamento pelo Bus funcione e tambem seja possivel abrir 
        /// links externos.
        /// 
        /// IMPORTANTE - Atentar sempre que subir no servidor conferir se o APPSETTING
        /// do APP Config está correto
        /// </summary>
        public void ConfiguraUrlWebAPI()
        {
            // Any failure is published and swallowed so that start-up goes on even when the
            // database or the setting is missing.
            try
            {
                // A missing "UrlWebApi" setting makes Get return null and ToLower throw, which
                // ends up in the catch below.
                string url = ConfigurationManager.AppSettings.Get("UrlWebApi").ToLower();
                using (SqlConnection connection = new SqlConnection(StringDeConexao))
                {
                    DynamicParameters param = new DynamicParameters();
                    param.Add("@Url", url);

                    string strUpdate = @" update Configuracao
                                    set Valor = @Url
                                    where chave = 'UrlWebApi'
                                    ";
                    // Update first and insert only when no row matched, so repeated starts leave a
                    // single 'UrlWebApi' row.
                    int iResultado = connection.Execute(strUpdate, param);

                    if (iResultado == 0)
                    {
                        // The INSERT gives no column list, so the four values must match the
                        // column order of Configuracao.
                        string strInsert = @"INSERT INTO Configuracao 
                                        Values ('Webapi',
                                                'UrlWebApi',
                                                 @Url, 
                                                'Url da WebAPI.')
                                      ";
                        connection.Execute(strInsert, param);
                    }
                }

            }
            catch (Exception ex)
            {
                GerenciadorDeExcecoes.ObtenhaInstancia().Publique(ex);
            }
        }

        /// <summary>
        /// Retorna a connection string "default" configurada no arquivo de configuração do serviço
        /// </summary>
        public static String StringDeConexao => GetString(ConfigurationManager.ConnectionStrings["default"].ConnectionString, "");

        /// <summary>
        /// An empty or null value falls back to the default; a missing "default" entry throws
        /// before this is called.
        /// </summary>
        private static String GetString(String value, String def)
        {
            return String.IsNullOrEmpty(value) ? def : value;
        }
    }
}
