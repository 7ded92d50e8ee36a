/*
 * Exposes two read-only strings: a connection string and a provider name.
 */
namespace br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts
{
  public interface IConnectionStringProvider
  {
    string ConnectionString { get; }
    string Provider { get; }
  }
}
