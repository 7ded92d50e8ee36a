/*
 * Recomputes course status and progress for every user of each path listed in the message, then
 * rebuilds the calendar for those paths. The status procedure runs once per id without a
 * transaction argument. The calendar script runs inside the current transaction, followed by a
 * commit, only when the list has at least one id.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorConteudosDasTrilhasAlterados : HandleMessageBase<ConteudosDasTrilhasAlterados>
    {
        public ConsumidorConteudosDasTrilhasAlterados(DataAccess.Contracts.IDbContext dbContext)
            : base(dbContext)
        { }

        protected override void Process(ConteudosDasTrilhasAlterados message)
        {
            // Each path id is passed as IdTrilha with course, user and edition left null, so every
            // user of that path is covered. An empty list does nothing.
            foreach (var id in message.IdsDasTrilhas)
            {
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new { IdCurso = (int?)null, IdTrilha = id, IdUsuario = (int?)null, IdEdicao = (int?)null });
            }

            // Any() guards the transaction: with no ids, no transaction is taken and no calendar
            // script is built. A null list would already have thrown in the foreach above.
            if (message.IdsDasTrilhas.Any())
            {
                using (var transaction = _dbContext.GetCurrentTransaction())
                {
                    AtualizarCalendarioDosUsuarios(message, transaction);
                    transaction.Commit();
                }
            }
        }

        private void AtualizarCalendarioDosUsuarios(ConteudosDasTrilhasAlterados message, DataAccess.Contracts.ITransactionWrapper transaction)
        {
            try
            {
                var script = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // The script is executed with no parameter object, under the transaction obtained
                // by the caller.
                _dbContext.Execute(script, null, transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
