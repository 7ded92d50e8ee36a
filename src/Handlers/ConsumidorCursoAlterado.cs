/*
 * Refreshes data derived from a course after it changes. In order, it updates course visibility,
 * the W3 integration when PossuiIntegracaoW3 is true, the target audience hierarchy and the course
 * translations. When TipoCurso is 2, it also runs the two pending procedures for all users.
 * Finally, it runs the calendar script within the current transaction and commits.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorCursoAlterado : HandleMessageBase<CursoAlterado>
    {
        public ConsumidorCursoAlterado(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(CursoAlterado message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsCursosVisiveisPorCurso, new { IdCurso = message.IdCurso });
            var possuiIntegracaoW3 = PossuiIntegracaoW3();

            if (possuiIntegracaoW3)
            {
                // IdDoConteudo is null so the procedure is scoped to the course. The course list is
                // then rebuilt with no parameters.
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI, new { IdDoCurso = message.IdCurso, IdDoConteudo = (int?)null });
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3ListaDeCursos, null);
            }


            _dbContext.Execute(Queries.ExecutarProcedureAtualizaHierarquiaPublicosAlvo);
            // Translations are requested for the course alone, with the individual content and
            // path ids null.
            _dbContext.Execute(Queries.ExecutarProcedureTCursoTraducao, new { IdCurso = message.IdCurso, IdConteudoIndividualCurso = (int?)null, IdTrilha = (int?)null });

            // Both calls pass IdUsuario as null, so all users of the course are covered. For
            // example, TipoCurso 2 with IdCurso 0 skips them.
            if (message.TipoCurso == 2 && message.IdCurso > 0)
            {
                _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new { IdUsuario = (int?)null, IdCursoOnline = message.IdCurso });
                _dbContext.Execute(Queries.ExecutarProcedureRelCurOnUsuNaoInscrPend, new { IdUsuario = (int?)null, IdCursoOnline = message.IdCurso });
            }

            // Only the calendar script runs under this transaction; the procedures above are
            // called without one.
            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(CursoAlterado message, DataAccess.Contracts.ITransactionWrapper transaction)
        {
            try
            {
                var script = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // A null or empty script runs no statement, but the caller still commits the
                // transaction.
                if (!string.IsNullOrEmpty(script)) _dbContext.Execute(script, null, transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
