/*
 * Handles a completed evaluation in two steps. When TipoContexto is 1 and the context and user ids
 * are positive, it first runs ExecutarProcedureRelCursoOnlineUsuarioPend, passing IdContexto as
 * IdCursoOnline. It then builds the user's calendar script from the message, runs it inside the
 * current transaction and commits.
 */
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAvaliacaoConcluida : HandleMessageBase<AvaliacaoConcluida>
    {
        public ConsumidorAvaliacaoConcluida(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(AvaliacaoConcluida message)
        {
            // All three conditions must hold. For example, TipoContexto 1 with IdContexto 0 skips
            // the procedure, but the calendar update below still runs for every message.
            if (message.TipoContexto == 1 && message.IdContexto > 0 && message.IdUsuario > 0)
            {
                // This call comes before the transaction is obtained and is not given a
                // transaction argument.
                _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new { IdUsuario = message.IdUsuario, IdCursoOnline = message.IdContexto });
            }

            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDoUsuario(message, transaction);

                // Commit is reached only if the calendar script succeeds. If it throws, Commit is
                // skipped and the using block still disposes the transaction.
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDoUsuario(AvaliacaoConcluida message, DataAccess.Contracts.ITransactionWrapper transaction)
        {
            try
            {
                var script = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                _dbContext.Execute(script, null, transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
