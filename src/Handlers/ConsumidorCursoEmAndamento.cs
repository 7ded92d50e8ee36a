/*
 * Handles a course-in-progress event that lists user/course pairs. Each pair gets its
 * progress-status procedure. For TipoCurso 2 with positive ids, it also gets the pending
 * online-course procedure. All of these run outside any transaction. Only when the list has
 * entries is a transaction opened, for the calendar script alone, and committed.
 */
using System;
using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorCursoEmAndamento : HandleMessageBase<CursoEmAndamento>
    {
        public ConsumidorCursoEmAndamento(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(CursoEmAndamento message)
        {
            foreach (var curso in message.CursosUsuariosAndamento)
            {
                // Trail and class group are null, so the status is computed for the user and
                // course pair only.
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new { curso.IdUsuario, curso.IdCurso, IdTrilha = default(int?), IdTurma = default(int?) });

                // The type must be 2 and both ids positive before the pending procedure runs for
                // that user.
                if(curso.TipoCurso == 2 && curso.IdUsuario > 0 && curso.IdCurso > 0)
                {
                    _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new { curso.IdUsuario, IdCursoOnline = curso.IdCurso });
                }
            }

            // An empty list ends the method after the loop, so no calendar script is built or run.
            if (message.CursosUsuariosAndamento.Any())
            {
                using (var transaction = _dbContext.GetCurrentTransaction())
                {
                    AtualizarCalendarioDosUsuarios(message, transaction);
                    transaction.Commit();
                }
            }
        }

        private void AtualizarCalendarioDosUsuarios(CursoEmAndamento message, ITransactionWrapper transaction)
        {
            try
            {
                var script = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                _dbContext.Execute(script, transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
