/*
 * Loads the names of the modules recorded in the Versions table on first access to Modulos and
 * keeps the list in a static field for the life of the process. It opens its own ConnectionManager
 * on the "default" connection string rather than a DbContext, so this query is not logged.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System;
using System.Collections.Generic;
using Dapper;

namespace br.ixvanor.produto.mensagens.consumidor.DataAccess
{
    public static class ModulosDAO
    {
        private static IConnectionStringProvider _connectionStringProvider;
        private static List<string> _modulos;

        private static IConnectionStringProvider ConnectionStringProvider
        {
            get
            {
                return _connectionStringProvider ?? (_connectionStringProvider = new ConnectionStringProvider("default"));
            }
        }

        public static List<string> Modulos
        {
            get
            {
                // After a successful load the list is kept even when empty, so the table is not
                // queried again. An exception leaves the field null, and the next access retries.
                return _modulos ?? (_modulos = ObterListaDeModulosDisponiveis());
            }
        }

        private static List<string> ObterListaDeModulosDisponiveis()
        {
            var modulos = new List<string>();

            using (var ctx = new ConnectionManager(ConnectionStringProvider))
            {
                try
                {
                    // Obtendo a conexão atual
                    var connection = ctx.GetConnection();
                    // Carregando modulos
                    using (var reader = connection.ExecuteReader("SELECT Module FROM Versions GROUP BY Module"))
                    {
                        while (reader.Read())
                        {
                            // A NULL Module arrives as DBNull, which Convert.ToString turns into
                            // an empty string.
                            var module = Convert.ToString(reader["Module"]);
                            modulos.Add(module);
                        }
                    }
                }
                finally
                {
                    // Fechando a conexão
                    ctx.Close();
                }

                return modulos;
            }
        }
    }
}
