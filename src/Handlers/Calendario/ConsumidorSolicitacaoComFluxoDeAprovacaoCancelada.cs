/*
 * Reacts to a cancelled approval-flow request with the same single-script flow used for the other
 * request outcomes. Process opens a read-committed transaction and passes it to
 * AtualizarCalendarioDosUsuarios. That method executes the script generated from the message
 * inside the transaction. Commit runs only after the script returns normally.
 */
using System;
using System.Data;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    /// <summary>
    /// Rebuilds the approvers' pending-approval calendar entries when an approval-flow request is
    /// cancelled.
    /// </summary>
    public class ConsumidorSolicitacaoComFluxoDeAprovacaoCancelada
        : HandleMessageBase<SolicitacaoComFluxoDeAprovacaoCancelada>
    {
        public ConsumidorSolicitacaoComFluxoDeAprovacaoCancelada(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(SolicitacaoComFluxoDeAprovacaoCancelada message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(
            SolicitacaoComFluxoDeAprovacaoCancelada message,
            ITransactionWrapper transaction)
        {
            try
            {
                // No parameters are sent; all values come embedded in the script generated from
                // the cancellation message.
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message),
                    null,
                    transaction);
            }
            catch (Exception)
            {
                // The catch adds no handling and rethrows unchanged, so a failed script leaves
                // Commit unreached.
                throw;
            }
        }
    }
}
