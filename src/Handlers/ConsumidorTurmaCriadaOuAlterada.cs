/*
 * Handles a created-or-changed class-group event inside one read-committed transaction. It
 * refreshes the translation of the online or in-person class group, runs the calendar script built
 * from the message, then commits. An exception from either step propagates before the commit.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System;
    using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using System.Data;
    using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;

    public class ConsumidorTurmaCriadaOuAlterada : HandleMessageBase<TurmaCadastradaOuAlterada>
    {
        public ConsumidorTurmaCriadaOuAlterada(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(TurmaCadastradaOuAlterada message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                // TipoCurso 2 sends the id to the online class-group procedure. Every other value,
                // 0 included, goes to the in-person one.
                if (message.TipoCurso == 2)
                {
                    _dbContext.Execute(Queries.ExecutarProcedureTTurmaOnlineTraducao, new { IdTurmaOnline = message.IdTurma }, transaction: transaction);
                }
                else
                {
                    _dbContext.Execute(Queries.ExecutarProcedureTTurmaPresencialTraducao, new { IdTurmaPresencial = message.IdTurma }, transaction: transaction);
                }
                AtualizarCalendarioDosUsuarios(message, transaction);
                // Without this commit, disposing the transaction wrapper leaves the translation
                // refresh and the calendar unapplied.
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(TurmaCadastradaOuAlterada message, ITransactionWrapper transaction)
        {
            try
            {
                string scriptCalendario = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // A null or empty script sends no statement, and the commit still applies the
                // translation refresh.
                if (!string.IsNullOrEmpty(scriptCalendario)) _dbContext.Execute(scriptCalendario, transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
