/*
 * Updates records when a user finishes a course, with every step under one transaction. The steps
 * are certificate expiry recalculation, status and progress for that user and course, the pending
 * online-course procedure for type 2 courses, and the calendar script. Commit is reached only when
 * none of these throws.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    [Common.OrderHandle(Order = 0)]
    public class ConsumidorCursoConcluido : HandleMessageBase<CursoConcluido>
    {
        public ConsumidorCursoConcluido(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(CursoConcluido message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                // TipoCurso 1 is "Presencial"; every other type is "Online".
                _dbContext.Execute("PROC_RecalcularExpiracaoCertificado", new { IdCurso = message.IdCurso, TipoCurso = message.TipoCurso == 1 ? "Presencial" : "Online" }, transaction, CommandType.StoredProcedure);

                // The user id and course id are both given here, with path and edition null, so
                // the call is scoped to one user on one course.
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new { IdUsuario = message.IdUsuario, IdCurso = message.IdCurso, IdTrilha = (int?)null, IdEdicao = (int?)null }, transaction);

                // IdUsuario is nullable, and a null value makes the lifted comparison > 0 false.
                // The branch is therefore skipped, and .Value is read only when a value is
                // present.
                if (message.TipoCurso == 2 && message.IdUsuario > 0 && message.IdUsuario != null)
                {
                    _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new { IdUsuario = message.IdUsuario.Value, IdCursoOnline = message.IdCurso }, transaction);
                }

                AtualizarCalendarioDosUsuarios(message, transaction);

                transaction.Commit();
            }

        }

        private void AtualizarCalendarioDosUsuarios(CursoConcluido message, DataAccess.Contracts.ITransactionWrapper transaction)
        {
            try
            {
                string scriptCalendario = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // A null or empty script is skipped, and the caller still commits the earlier
                // steps.
                if (!string.IsNullOrEmpty(scriptCalendario)) _dbContext.Execute(scriptCalendario, null, transaction);
            }
            catch (Exception)
            { throw; }
        }
    }
}
