using System;
using System.Collections.Generic;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts
{
  /// <summary>
  /// Represents a database context/connection
  /// </summary>
  /// <remarks>
  /// This class handles the lifetime of connections created by the Dapper framework
  /// </remarks>
  public interface IDbContext : IDisposable
  {
    /// <summary>
    /// Gets the current connection.
    /// </summary>
    /// <returns>
    /// Creates a new connection (new instance) if there is no current connection; otherwise, returns existing one.
    /// </returns>
    /// <remarks>
    /// You are not supposed to open or close/dispose this connection. All the work with this connection should remain atomic.. In another words, 
    /// each call to this method should be following with connection usage and releasing after work with connection is finished.
    /// </remarks>
    IDbConnection GetCurrentConnection();

    /// <summary>
    /// Gets the current transaction wrapper associated with this context.
    /// </summary>
    /// <param name="isolationLevel">The isolation level.</param>
    /// <returns>Transaction wrapper associated with the current context</returns>
    /// <remarks>
    /// If current ongoing transaction is available, method returns it, otherwise starts new unless current connection is closed (no connection at all), 
    /// and returns brand new instance of transaction wrapper
    /// </remarks>
    ITransactionWrapper GetCurrentTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted);

    /// <summary>
    /// Dapper's Execute simple method wrapper.
    /// Executes sql, using current connection.
    /// </summary>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection on function completion].</param>
    /// <returns>
    /// Result of execution
    /// </returns>
    /// <remarks>
    /// Either the connection is open or it will be opened on the spot
    /// </remarks>
    int Execute(string sql, object param, bool persistConnection = true, int? timeoutSeconds = null);

    int Execute(string sql, object param);

    /// <summary>
    /// Dapper's Execute method wrapper. Executes sql within specified transaction
    /// </summary>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <param name="useStoredProcedure">Runs a bare procedure name as a stored procedure; an "EXEC ..." text or a script runs as text.</param>
    /// <param name="useTransaction">With no transaction given, runs in the current transaction and commits it.</param>
    /// <param name="shouldConvertCommandTypeToStoredProcedure">The same as useStoredProcedure.</param>
    /// <returns>
    /// Result of execution
    /// </returns>
    int Execute(string sql, object param = null, IDbTransaction transaction = null, bool persistConnection = true, bool useStoredProcedure = false, bool useTransaction = false, bool shouldConvertCommandTypeToStoredProcedure = false);

    /// <summary>
    /// Dapper's Execute method wrapper. Executes sql using connection with custom command type.
    /// </summary>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <returns>
    /// Result of execution
    /// </returns>
    int Execute(string sql, object param, CommandType commandType, bool persistConnection = true);

    /// <summary>
    /// Dapper's Execute method wrapper. Executes sql using specified transaction with custom command type.
    /// </summary>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <returns>
    /// Result of execution
    /// </returns>
    int Execute(string sql, object param, IDbTransaction transaction, CommandType commandType, bool persistConnection = true);

    /// <summary>
    /// Simple Dapper's ExecuteScalar method wrapper. 
    /// </summary>
    /// <typeparam name="T">Expected execution result value type</typeparam>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <returns>
    /// Result of execution
    /// </returns>
    T ExecuteScalar<T>(string sql, object param, bool persistConnection = true);

    /// <summary>
    /// Complex Dapper's ExecuteScalar method wrapper. 
    ///
    /// Executes sql using speciied transaction
    /// </summary>
    /// <typeparam name="T">Expected execution result value type</typeparam>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <returns>
    /// Result of execution
    /// </returns>
    T ExecuteScalar<T>(string sql, object param, IDbTransaction transaction, bool persistConnection = true);

    /// <summary>
    /// Dapper's ExecuteReader method wrapper
    /// </summary>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    IDataReader ExecuteReader(string sql, object param, bool persistConnection = true);

    /// <summary>
    /// Dapper's ExecuteReader method wrapper. Executes within specified transaction
    /// </summary>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    IDataReader ExecuteReader(string sql, object param, IDbTransaction transaction, bool persistConnection = true);

    /// <summary>
    /// Dapper's ExecuteReader with custom command type
    /// </summary>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    IDataReader ExecuteReader(string sql, object param, CommandType commandType, bool persistConnection = true);

    /// <summary>
    /// Dapper's ExecuteReader with custom command type. Executes within specified transaction
    /// </summary>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    IDataReader ExecuteReader(string sql, object param, IDbTransaction transaction, CommandType commandType, bool persistConnection = true);

    /// <summary>
    /// Dapper's Query method wrapper
    /// </summary>
    /// <typeparam name="T">Return row mapping type</typeparam>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <returns>Collection of strongly typed objects</returns>
    IEnumerable<T> Query<T>(string sql, object param = null, bool persistConnection = true);

    /// <summary>
    /// Dapper's Query method wrapper that reads the rows as dynamic objects
    /// </summary>
    IEnumerable<dynamic> Query(string sql, object param);

    /// <summary>
    /// Dapper's Query method wrapper. Executes within specified transaction
    /// </summary>
    /// <typeparam name="T">Return row mapping type</typeparam>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <returns>Collection of strongly typed objects</returns>
    IEnumerable<T> Query<T>(string sql, object param, IDbTransaction transaction, bool persistConnection = true);

    /// <summary>
    /// Dapper's Query method wrapper with custom command type
    /// </summary>
    /// <typeparam name="T">Return row mapping type</typeparam>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <returns>Collection of strongly typed objects</returns>
    IEnumerable<T> Query<T>(string sql, object param, CommandType commandType, bool persistConnection = true);

    /// <summary>
    /// Dapper's Query method wrapper with specified transaction and command type. Also allows to return dynamic objects
    /// </summary>
    /// <typeparam name="T">Return row mapping type</typeparam>
    /// <param name="sql">The SQL.</param>
    /// <param name="param">The param.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="persistConnection">if set to <c>true</c> [persist connection].</param>
    /// <returns>Collection of strongly typed objects</returns>
    IEnumerable<T> Query<T>(string sql, object param, IDbTransaction transaction, CommandType commandType, bool persistConnection = true);
  }
}
