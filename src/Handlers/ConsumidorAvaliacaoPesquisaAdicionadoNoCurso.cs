/*
 * Reacts to a survey being added to a course. For TipoCurso 2 with a positive IdCurso, it calls
 * PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios by name for the course. It then rebuilds users'
 * calendars from the message inside a transaction and commits.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System;
    using System.Data;
    using Dapper;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;

    public class ConsumidorAvaliacaoPesquisaAdicionadoNoCurso : HandleMessageBase<AvaliacaoPesquisaAdicionadoNoCurso>
    {
        public ConsumidorAvaliacaoPesquisaAdicionadoNoCurso(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AvaliacaoPesquisaAdicionadoNoCurso message)
        {
            // Only a TipoCurso of 2 with a positive course id refreshes the user links; the calendar
            // is updated for course types 1 and 2.
            if (message.TipoCurso == 2 && message.IdCurso > 0)
            {
                _dbContext.Execute("PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios", new { IdCursoOnline = message.IdCurso }, CommandType.StoredProcedure, true);
            }

            // The transaction comes from the parameterless GetCurrentTransaction overload, unlike
            // the ReadCommitted calendar handlers, and the procedure call above does not pass it.
            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(AvaliacaoPesquisaAdicionadoNoCurso message, ITransactionWrapper transaction)
        {
            try
            {
                var script = Calendario.ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // A null or empty script sends nothing, and Commit still follows.
                if (!string.IsNullOrEmpty(script)) _dbContext.Execute(script, transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
