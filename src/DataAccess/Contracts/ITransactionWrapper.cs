/*
 * An IDbTransaction that also hands out another IDbTransaction through Internal.
 */
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts
{
  public interface ITransactionWrapper : IDbTransaction
  {
    IDbTransaction Internal { get; }
  }
}
