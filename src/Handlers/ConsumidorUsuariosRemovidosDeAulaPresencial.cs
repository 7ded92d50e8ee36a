/*
 * Handles the removal of users from a classroom session. It reruns the course-status procedure for
 * each listed user and the classroom course, then runs the calendar script in a ReadCommitted
 * transaction and commits it.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorUsuariosRemovidosDeAulaPresencial : HandleMessageBase<UsuariosRemovidosDeAulaPresencial>
    {
        #region [ Construtor ]

        public ConsumidorUsuariosRemovidosDeAulaPresencial(IDbContext dbContext)
            : base(dbContext)
        { }

        #endregion

        #region [ Métodos ]

        protected override void Process(UsuariosRemovidosDeAulaPresencial message)
        {
            foreach (var idUsuario in message.IdsDosUsuarios)
            {
                var param = new { IdUsuario = idUsuario, IdCurso = message.IdCursoPresencial, IdCursoOnlineTraducaoIdioma = (int?)null, IdTrilha = (int?)null };
                // These calls run before the transaction is opened and pass no transaction
                // argument.
                this._dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, param);
            }

            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                // Reached only when the calendar script did not throw, because its catch rethrows
                // the original exception.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs the calendar script as text in the given transaction. The catch only
        /// rethrows.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(UsuariosRemovidosDeAulaPresencial message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction, shouldConvertCommandTypeToStoredProcedure: true);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        #endregion
    }
}
