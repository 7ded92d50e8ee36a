/*
 * Handles a course-created event with a fixed series of procedures inside one read-committed
 * transaction. The procedures are the target-audience hierarchy, the visible-course ids, the
 * optional W3 refresh, the course translation, the pending-user procedures for TipoCurso 2 and the
 * workload adjustment. The calendar script built from the message runs last. The commit is reached
 * only when every call returns. Any exception skips it and leaves the using block to dispose the
 * wrapper.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorCursoCriado : HandleMessageBase<CursoCriado>
    {
        public ConsumidorCursoCriado(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(CursoCriado message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                _dbContext.Execute(Queries.ExecutarProcedureAtualizaHierarquiaPublicosAlvo, transaction: transaction);
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsCursosVisiveisPorCurso, new { message.IdCurso }, transaction: transaction);

                bool possuiIntegracaoW3 = PossuiIntegracaoW3();
                if (possuiIntegracaoW3)
                {
                    // A null IdDoConteudo scopes the collection update to the course alone.
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI, new { IdDoCurso = message.IdCurso, IdDoConteudo = default(int?) }, transaction: transaction);
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3ListaDeCursos, transaction: transaction);
                }

                // Only the course id is passed; company and country are null, so the translation
                // is not narrowed to either.
                _dbContext.Execute(Queries.ExecutarProcedureTCursoTraducao, new { message.IdCurso, IdEmpresa = default(int?), IdPais = default(int?) }, transaction: transaction);

                // Both pending procedures need TipoCurso 2 and a positive course id. IdUsuario is
                // null, so no single user is passed.
                if (message.TipoCurso == 2 && message.IdCurso > 0)
                {
                    _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new { IdUsuario = default(int?), IdCursoOnline = message.IdCurso }, transaction: transaction);
                    _dbContext.Execute(Queries.ExecutarProcedureRelCurOnUsuNaoInscrPend, new { IdUsuario = default(int?), IdCursoOnline = message.IdCurso }, transaction: transaction);
                }

                _dbContext.Execute(Queries.ExecutarProcedureAjustaCargaHorariaNoCurso, new { message.IdCurso }, transaction: transaction);

                // Runs after all procedures above so the calendar changes share their transaction
                // and commit.
                AtualizarCalendarioDosUsuarios(message, transaction);

                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(CursoCriado message, ITransactionWrapper transaction)
        {
            try
            {
                var script = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // A null or empty script sends no statement, and the caller still commits the
                // earlier procedures.
                if (!string.IsNullOrEmpty(script)) _dbContext.Execute(script, transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
