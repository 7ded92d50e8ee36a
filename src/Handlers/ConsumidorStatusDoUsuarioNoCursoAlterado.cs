/*
 * Recalculates a user's course status and progress when that status changes. It optionally
 * refreshes pending online-course data, then applies a calendar script inside a read-committed
 * transaction. The two procedure calls run without that transaction. Only the calendar update is
 * committed through it.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorStatusDoUsuarioNoCursoAlterado : HandleMessageBase<StatusDoUsuarioNoCursoAlterado>
    {      
        public ConsumidorStatusDoUsuarioNoCursoAlterado(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(StatusDoUsuarioNoCursoAlterado message)
        {
            // Scopes the status procedure to one user and one course. IdTrilha is passed as null.
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg,
                new
                {
                    Idusuario = message.IdUsuario,
                    IdCurso = message.IdCurso,
                    IdTrilha = (int?)null
                });

            // Only for TipoCurso 2, and only when both ids are positive. Any other combination
            // skips the pending-course procedure.
            if (message.TipoCurso == 2 && message.IdUsuario > 0 && message.IdCurso > 0)
            {
                _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new
                {
                    IdUsuario = message.IdUsuario,
                    IdCursoOnline = message.IdCurso
                }); 
            }

            // Read-committed isolation is requested explicitly for the calendar update. Commit
            // runs only when the script executes without throwing.
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(StatusDoUsuarioNoCursoAlterado message, ITransactionWrapper transaction)
        {
            try
            {
                var script = Handlers.Calendario.ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // An empty or null script means there is nothing to update, so no statement is
                // sent.
                if (!string.IsNullOrEmpty(script)) _dbContext.Execute(script, null, transaction);
            }
            catch (System.Exception)
            {
                throw;
            }
        }

    }
}
