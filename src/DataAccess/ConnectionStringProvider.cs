/*
 * Looks up a named entry in the configuration file's connectionStrings section once, at
 * construction, and exposes its connection string and provider invariant name.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System.Configuration;

namespace br.ixvanor.produto.mensagens.consumidor.DataAccess
{
    public class ConnectionStringProvider : IConnectionStringProvider
    {

        public string ConnectionString { get; private set; }
        public string Provider { get; private set; }

        public ConnectionStringProvider(string connectionStringName)
        {
            Load(connectionStringName);
        }
        private void Load(string connectionStringName)
        {
            var connectionString = ReadConnectionString(connectionStringName);

            ConnectionString = connectionString.ConnectionString;
            Provider = connectionString.ProviderName;
        }

        /// <summary>
        /// Returns null for an unknown name, in which case Load throws NullReferenceException when
        /// it reads the connection string.
        /// </summary>
        private ConnectionStringSettings ReadConnectionString(string connectionStringName)
        {
            return ConfigurationManager.ConnectionStrings[connectionStringName];
        }


    }
}
