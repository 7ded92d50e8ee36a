/*
 * Runs SQL through Dapper over the single connection owned by a ConnectionManager. Every public
 * call builds a CommandDefinition whose timeout defaults to ConnectionManager.DbCommandTimeout and
 * passes it to OnExecutingCommand for debug logging. It then runs the command through DoExecute,
 * which fetches the connection and, when persistConnection is false, closes it afterwards.
 * Overloads taking a transaction accept either a provider transaction or the ITransactionWrapper
 * from GetCurrentTransaction, and unwrap the latter. Disposing the context disposes the connection
 * manager.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;

namespace br.ixvanor.produto.mensagens.consumidor.DataAccess
{
    public class DbContext : IDbContext
    {
        private readonly ConnectionManager _connectionManager;

        /// <summary>
        /// Logger named after DbContext. GetCurrentMethod here returns the constructor running the
        /// field initializer, whose declaring type is this class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public DbContext(IConnectionStringProvider connectionStringProvider)
        {
            _connectionManager = new ConnectionManager(connectionStringProvider);
        }

        public IDbConnection GetCurrentConnection()
        {
            // Opens the connection if needed. The same instance serves all commands until it is
            // closed.
            return _connectionManager.GetConnection();
        }

        public ITransactionWrapper GetCurrentTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
        {
            // Every wrapper shares the manager's single transaction. If one is already open, the
            // requested isolation level is ignored and that same transaction comes back.
            return new TransactionWrapper(_connectionManager, isolationLevel);
        }

        public int Execute(string sql, object param, bool persistConnection = true, int? timeoutSeconds = null)
        {
            // timeoutSeconds, when given, replaces the configured timeout. This overload runs
            // without a transaction.
            var command = new
                CommandDefinition(sql,
                param,
                commandTimeout: timeoutSeconds ?? ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.Execute(command), persistConnection);
        }

        public int Execute(string sql, object param)
        {
            // Resolves to the overload above, since true converts neither to IDbTransaction nor to
            // CommandType, so the configured timeout applies.
            return Execute(sql, param, true);
        }

        public int Execute(string sql, object param = null, IDbTransaction transaction = null, bool persistConnection = true, bool useStoredProcedure = false, bool useTransaction = false, bool shouldConvertCommandTypeToStoredProcedure = false)
        {
            // With useTransaction set and no transaction supplied, the command runs in a
            // transaction of its own. The recursive call takes the wrapper path below, Commit
            // follows, and disposing the wrapper ends and releases the transaction. An exception
            // skips Commit, so disposal ends it uncommitted. Because the manager shares one
            // transaction, a transaction already opened through GetCurrentTransaction is the one
            // committed here.
            if (useTransaction && transaction == null)
            {
                using (var currentTransaction = GetCurrentTransaction())
                {
                    var result = Execute(sql, param, currentTransaction, persistConnection, useStoredProcedure);
                    currentTransaction.Commit();
                    return result;
                }
            }

            // Provider commands need the underlying transaction object, so a wrapper is replaced
            // by its Internal transaction; a null transaction stays null.
            var transactionWrapper = transaction as ITransactionWrapper;
            if (transactionWrapper != null)
            {
                transaction = transactionWrapper.Internal;
            }

            // Only a bare procedure name can run as a stored procedure; "EXEC PROC_X @a" and the
            // calendar scripts call their procedures as text.
            var commandType = (useStoredProcedure || shouldConvertCommandTypeToStoredProcedure) && !sql.Trim().Any(char.IsWhiteSpace)
                ? CommandType.StoredProcedure
                : CommandType.Text;

            // Unlike the first overload, the timeout here is always the configured one.
            var command = new
                CommandDefinition(sql,
                param,
                transaction: transaction,
                commandTimeout: ConnectionManager.DbCommandTimeout,
                commandType: commandType);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.Execute(command), persistConnection);
        }

        public int Execute(string sql, object param, CommandType commandType, bool persistConnection = true)
        {
            // commandType is used as given, with none of the SQL text check the overload above
            // applies.
            var command = new
                CommandDefinition(sql,
                param,
                commandType: commandType,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.Execute(command), persistConnection);
        }

        public int Execute(string sql, object param, IDbTransaction transaction, CommandType commandType, bool persistConnection = true)
        {
            var transactionWrapper = transaction as ITransactionWrapper;
            if (transactionWrapper != null)
            {
                transaction = transactionWrapper.Internal;
            }

            var command = new
                CommandDefinition(sql,
                param,
                transaction: transaction,
                commandTimeout: ConnectionManager.DbCommandTimeout,
                commandType: commandType);

            OnExecutingCommand(command);

            return DoExecute(connection => connection.Execute(command), persistConnection);
        }

        /// <summary>
        /// Dapper returns the first column of the first row converted to T.
        /// </summary>
        public T ExecuteScalar<T>(string sql, object param, bool persistConnection = true)
        {
            var command = new
                CommandDefinition(sql,
                param,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.ExecuteScalar<T>(command), persistConnection);
        }

        public T ExecuteScalar<T>(string sql, object param, IDbTransaction transaction, bool persistConnection = true)
        {
            var transactionWrapper = transaction as ITransactionWrapper;
            if (transactionWrapper != null)
            {
                transaction = transactionWrapper.Internal;
            }

            var command = new
                CommandDefinition(sql,
                param,
                transaction: transaction,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.ExecuteScalar<T>(command), persistConnection);
        }

        /// <summary>
        /// With persistConnection false the reader closes the connection when the caller closes
        /// it; the next call opens a new one.
        /// </summary>
        public IDataReader ExecuteReader(string sql, object param, bool persistConnection = true)
        {
            var command = new
                CommandDefinition(sql,
                param,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            // DoExecute is left at its default so that nothing closes the connection before the
            // caller has read the returned reader.
            return DoExecute(connection => connection.ExecuteReader(command, persistConnection ? CommandBehavior.Default : CommandBehavior.CloseConnection));
        }

        public IDataReader ExecuteReader(string sql, object param, IDbTransaction transaction, bool persistConnection = true)
        {
            var transactionWrapper = transaction as ITransactionWrapper;
            if (transactionWrapper != null)
            {
                transaction = transactionWrapper.Internal;
            }

            var command = new
                CommandDefinition(sql,
                param,
                transaction: transaction,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.ExecuteReader(command, persistConnection ? CommandBehavior.Default : CommandBehavior.CloseConnection));
        }

        public IDataReader ExecuteReader(string sql, object param, CommandType commandType, bool persistConnection = true)
        {
            var command = new
                CommandDefinition(sql,
                param,
                commandType: commandType,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.ExecuteReader(command, persistConnection ? CommandBehavior.Default : CommandBehavior.CloseConnection));
        }

        public IDataReader ExecuteReader(string sql, object param, IDbTransaction transaction, CommandType commandType, bool persistConnection = true)
        {
            var transactionWrapper = transaction as ITransactionWrapper;
            if (transactionWrapper != null)
            {
                transaction = transactionWrapper.Internal;
            }

            var command = new
                CommandDefinition(sql,
                param,
                transaction: transaction,
                commandTimeout: ConnectionManager.DbCommandTimeout,
                commandType: commandType);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.ExecuteReader(command, persistConnection ? CommandBehavior.Default : CommandBehavior.CloseConnection));
        }

        public IEnumerable<dynamic> Query(string sql, object param)
        {
            // Binds to the Query<T> overload with persistConnection true; rows come back as Dapper
            // dynamic rows.
            return Query<dynamic>(sql, param);
        }

        public IEnumerable<T> Query<T>(string sql, object param = null, bool persistConnection = true)
        {
            var command = new
                CommandDefinition(sql,
                param,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            // CommandDefinition buffers by default, so Dapper reads every row into a list before
            // DoExecute may close the connection.
            return DoExecute(connection => connection.Query<T>(command), persistConnection);
        }

        public IEnumerable<T> Query<T>(string sql, object param, IDbTransaction transaction, bool persistConnection = true)
        {
            var transactionWrapper = transaction as ITransactionWrapper;
            if (transactionWrapper != null)
            {
                transaction = transactionWrapper.Internal;
            }

            var command = new
                CommandDefinition(sql,
                param,
                transaction: transaction,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.Query<T>(command), persistConnection);
        }

        public IEnumerable<T> Query<T>(string sql, object param, CommandType commandType, bool persistConnection = true)
        {
            var command = new
                CommandDefinition(sql,
                param,
                commandType: commandType,
                commandTimeout: ConnectionManager.DbCommandTimeout);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.Query<T>(command), persistConnection);
        }

        public IEnumerable<T> Query<T>(string sql, object param, IDbTransaction transaction, CommandType commandType, bool persistConnection = true)
        {
            var transactionWrapper = transaction as ITransactionWrapper;
            if (transactionWrapper != null)
            {
                transaction = transactionWrapper.Internal;
            }

            var command = new
                CommandDefinition(sql,
                param,
                transaction: transaction,
                commandTimeout: ConnectionManager.DbCommandTimeout,
                commandType: commandType);

            OnExecutingCommand(command);
            return DoExecute(connection => connection.Query<T>(command), persistConnection);
        }

        /// <summary>
        /// Virtual, so a subclass can replace the debug logging. The command is formatted before
        /// Debug is called, whatever the log level.
        /// </summary>
        public virtual void OnExecutingCommand(CommandDefinition cmd)
        {
            var sql = FormatCommand(cmd);
            _log.Debug(string.Format("Executando command: {0}", sql));
        }

        private T DoExecute<T>(Func<IDbConnection, T> action, bool persistConnection = true)
        {
            try
            {
                // A null action returns default(T) without opening a connection.
                if (action != null)
                {
                    return action(_connectionManager.GetConnection());
                }

                return default(T);
            }
            finally
            {
                // Runs on success and on exceptions alike, so persistConnection false always
                // releases the connection; the next call reopens it.
                if (!persistConnection)
                {
                    _connectionManager.Close();
                }
            }
        }

        private string FormatCommand(CommandDefinition cmd)
        {
            return FormatCommand(cmd.CommandText, cmd.Parameters);
        }

        private const string _paramPrefix = "@";

        private string FormatCommand(string sql, object args)
        {
            StringBuilder commandString = new StringBuilder();

            // Null SQL logs as an empty string, even when parameters were passed.
            if (sql == null)
                return "";

            commandString.Append(sql);

            if (args != null)
            {
                commandString.Append("\n");

                PropertyInfo[] theProps = args.GetType().GetProperties();

                foreach (var prop in theProps)
                {
                    commandString.Append(string.Format("\t -> {0}{1} [{2}] = \"{3}\"\n", _paramPrefix, prop.Name, prop.PropertyType, prop.GetValue(args)));
                }

                // Drops the final newline: the one after the last parameter line, or the one after
                // the SQL when the object has no properties.
                commandString.Remove(commandString.Length - 1, 1);
            }
            return commandString.ToString();
        }

        #region IDisposable Support
        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Closes and disposes the shared connection; the finalizer path passes false and
                // leaves it.
                _connectionManager.Dispose();
            }

            _disposed = true;
        }

        ~DbContext()
        {
            Dispose(false);
        }
        #endregion
    }
}
