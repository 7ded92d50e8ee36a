/*
 * Rebuilds users' calendar rows after a class is held, by running the script built from the
 * AulaRealizada message in a ReadCommitted transaction taken from the shared context.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using System;
    using System.Data;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;

    public class ConsumidorAulaRealizada : HandleMessageBase<AulaRealizada>
    {
        public ConsumidorAulaRealizada(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AulaRealizada message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                // Commit is reached only when the script ran without throwing. An exception
                // propagates to HandleMessageBase.Handle, which logs it and rethrows it.
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(AulaRealizada message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
