/*
 * Base for the Rebus handlers. Handle logs the incoming message as JSON, runs the derived Process
 * inside a using on the shared context, and logs completion. The context is disposed when Process
 * returns or throws, so all database work must finish inside Process. Errors are logged with their
 * message only and rethrown to Rebus.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System;
    using System.Reflection;
    using log4net;
    using Newtonsoft.Json;
    using Rebus;
    using DataAccess.Contracts;
    using Helpers;
    using Dapper;
    using System.Data.SqlClient;
    using System.Linq;

    public abstract class HandleMessageBase<T> : IHandleMessages<T>
    {
        protected readonly IDbContext _dbContext;
        /// <summary>
        /// In this initializer, GetCurrentMethod returns the constructor of HandleMessageBase, so
        /// the logger is named after this class rather than the concrete handler.
        /// </summary>
        protected ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected HandleMessageBase(IDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public void Handle(T message)
        {
            try
            {
                Log.Debug(string.Format("[DEBUG] Message type {0} was received with {1}.", typeof(T).Name, JsonConvert.SerializeObject(message)));

                using (_dbContext)
                {
                    Process(message);
                }
                
                Log.Debug(string.Format("[DEBUG] Message type {0} was processed.", typeof(T).Name));
            }
            catch (Exception e)
            {
                Log.Error(string.Format("[ERROR] Message type {0} got an error: {1}", typeof(T).Name, e.Message));
                throw;
            }
        }

        protected abstract void Process(T message);

        /// <summary>
        /// Opens its own connection from Configuracao.StringDeConexao, outside _dbContext and its
        /// transaction. First throws InvalidOperationException when no row has the key, and the
        /// compare is case-sensitive.
        /// </summary>
        protected bool PossuiIntegracaoW3()
        {
            bool output = false;
            using (var conn = new SqlConnection(Configuracao.StringDeConexao))
            {
                conn.Open();

                var query = "SELECT TOP 1 Valor FROM Configuracao (NOLOCK) WHERE Chave = 'PossuiIntegracaoW3' ";

                var results = conn.Query<string>(query);

                output = results.First().Equals("true");
            }
            return output;
        }
    }
}
