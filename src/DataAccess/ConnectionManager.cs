/*
 * Holds one lazily opened database connection and at most one shared transaction. GetConnection
 * and GetTransaction open the connection on demand through EnsureInitialized, using the provider
 * factory and connection string from the IConnectionStringProvider. Once begun, the transaction is
 * handed to every later GetTransaction caller until DestroyTransaction drops the reference. Close
 * disposes the connection, so the next call opens a fresh one.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System;
using System.Data;
using System.Data.Common;

namespace br.ixvanor.produto.mensagens.consumidor.DataAccess
{
    public class ConnectionManager : IDisposable
    {
        private bool _disposed;
        private readonly IConnectionStringProvider _connectionStringProvider;
        private IDbConnection _connection;
        private IDbTransaction _transaction;
        private object thisLock = new object();

        public ConnectionManager(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        public DbProviderFactory GetDbProviderFactory()
        {
            return DbProviderFactories.GetFactory(_connectionStringProvider.Provider);
        }

        public void DestroyTransaction()
        {
            // Only forgets the reference; ending the transaction is left to whoever disposes it,
            // as TransactionWrapper does.
            _transaction = null;
        }

        public static int DbCommandTimeout
        {
            get
            {
                // Read from appSettings in seconds on every access. A missing key gives 1800, and
                // a non-numeric value makes Convert.ToInt32 throw FormatException.
                var commandTimeout = System.Configuration.ConfigurationManager.AppSettings.Get("DbCommandTimeout");

                if (commandTimeout != null)
                {
                    return Convert.ToInt32(commandTimeout);
                }

                return 1800;
            }
        }

        public IDbConnection GetConnection()
        {
            EnsureInitialized();
            return _connection;
        }

        public IDbTransaction GetTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
        {
            EnsureInitialized();

            // Fast path without locking. The check is repeated inside the lock so that concurrent
            // callers still begin only one transaction.
            if (_transaction != null)
            {
                return _transaction;
            }

            lock (thisLock)
            {
                if (_transaction != null)
                {
                    return _transaction;
                }

                // Begins on the connection EnsureInitialized has just confirmed open. The
                // isolation level only matters for this first call; later callers get the existing
                // transaction whatever level they ask for.
                _transaction = _connection.BeginTransaction(isolationLevel);
            }

            return _transaction;
        }

        public void Close()
        {
            _connection?.Close();
            _connection?.Dispose();
            // Clearing the field makes EnsureInitialized build a new connection next time instead
            // of touching a disposed one.
            _connection = null;
        }

        private void EnsureInitialized()
        {
            if (_connection?.State == ConnectionState.Open)
            {
                return;
            }

            // The same double check keeps only one connection being created and opened; one that
            // failed to open, or that a reader closed, is replaced by a new one.
            lock (thisLock)
            {
                if (_connection?.State == ConnectionState.Open)
                {
                    return;
                }

                _connection = GetDbProviderFactory().CreateConnection();
                _connection.ConnectionString = _connectionStringProvider.ConnectionString;
                _connection.Open();
            }
        }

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

            // The finalizer passes false and leaves the connection alone.
            if (disposing)
            {
                Close();
            }

            _disposed = true;
        }

        ~ConnectionManager()
        {
            Dispose(false);
        }
    }
}
