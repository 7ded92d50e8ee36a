/*
 * Rebuilds state derived from a changed trail. The call sequence is: visible-trail ids for the
 * trail, the audience hierarchy (no parameters), trail translations, then creation of the trail's
 * user enrolments. Those four calls run outside any transaction. Afterwards the calendar script
 * runs in a read-committed transaction that is committed at the end.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using System;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorTrilhaAlterada : HandleMessageBase<TrilhaAlterada>
    {
        public ConsumidorTrilhaAlterada(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(TrilhaAlterada message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsTrilhasVisiveisPorTrilha,
                new { IdTrilha = message.IdTrilha });
            // Takes no parameters, so it refreshes the audience hierarchy as a whole rather than
            // only for this trail.
            _dbContext.Execute(Queries.ExecutarProcedureAtualizaHierarquiaPublicosAlvo, null);
            _dbContext.Execute(Queries.ExecutarProcedureTTrilhaTraducao,
                new { IdTrilha = message.IdTrilha });
            // InscritoEm uses the consumer's local clock, whereas the SQL elsewhere in these
            // handlers stamps GETDATE().
            _dbContext.Execute(Queries.SqlCriarUsuariosTrilhaPorIdTrilha, 
                new { IdTrilha = message.IdTrilha, InscritoEm = DateTime.Now });

            // Only the calendar update shares this transaction. Commit is skipped if the script
            // throws.
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(TrilhaAlterada message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(Handlers.Calendario.ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message),
                    null, transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
