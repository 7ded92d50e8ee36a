using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.DataAccess
{
    /// <summary>
    /// Exposes the ConnectionManager's shared transaction; disposing ends it (rolled back unless
    /// committed) and releases it from the manager.
    /// </summary>
    public class TransactionWrapper : ITransactionWrapper
    {
        private readonly ConnectionManager _connectionManager;
        private readonly IDbTransaction _transaction;

        public TransactionWrapper(ConnectionManager connectionManager, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
        {
            _connectionManager = connectionManager;
            // When a transaction is already open, this wrapper reuses it rather than beginning a
            // new one.
            _transaction = _connectionManager.GetTransaction(isolationLevel);
        }

        public IDbTransaction Internal
        {
            get { return _transaction; }
        }

        public IDbConnection Connection
        {
            get { return _transaction.Connection; }
        }

        public IsolationLevel IsolationLevel
        {
            get { return _transaction.IsolationLevel; }
        }

        public void Commit()
        {
            _transaction.Commit();
        }

        public void Rollback()
        {
            _transaction.Rollback();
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
                // The provider transaction ends here (rolled back unless committed), so the
                // connection takes plain commands and new transactions again.
                _transaction.Dispose();
                _connectionManager.DestroyTransaction();
            }

            _disposed = true;
        }

        ~TransactionWrapper()
        {
            Dispose(false);
        }
        #endregion
    }
}
