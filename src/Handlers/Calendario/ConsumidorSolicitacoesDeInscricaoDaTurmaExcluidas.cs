/*
 * Reacts to the deletion of a class's enrolment requests by executing one script generated from
 * the message. Process opens a read-committed transaction and passes it to
 * AtualizarCalendarioDosUsuarios. That method runs the script inside the transaction. Commit
 * happens only if the script finishes, so an exception leaves the commit step unreached.
 */
using System;
using System.Data;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    /// <summary>
    /// Rebuilds the pending-approval calendar entries of every possible approver when class
    /// enrolment requests are deleted.
    /// </summary>
    public class ConsumidorSolicitacoesDeInscricaoDaTurmaExcluidas 
        : HandleMessageBase<SolicitacoesDeInscricaoDaTurmaExcluidas>
    {
        public ConsumidorSolicitacoesDeInscricaoDaTurmaExcluidas(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(SolicitacoesDeInscricaoDaTurmaExcluidas message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(
            SolicitacoesDeInscricaoDaTurmaExcluidas message,
            ITransactionWrapper transaction)
        {
            try
            {
                // The parameter object is null; the generated script carries the deleted requests'
                // data in its own text.
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message),
                    null,
                    transaction);
            }
            catch (Exception)
            {
                // Rethrows unchanged, so the failure reaches the caller and Process never reaches
                // Commit.
                throw;
            }
        }
    }
}
