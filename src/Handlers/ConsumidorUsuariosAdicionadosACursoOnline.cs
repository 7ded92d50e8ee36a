using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using System;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System.Data;
using br.ixvanor.produto.mensagens.consumidor.Common;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    /// <summary>
    /// Handles users added to an online course. Order 0 places it before the Order 1 classroom
    /// handler.
    /// </summary>
    [OrderHandle(Order = 0)]
    public class ConsumidorUsuariosAdicionadosACursoOnline : HandleMessageBase<UsuariosAdicionadosACursoOnline>
    {
        public ConsumidorUsuariosAdicionadosACursoOnline(IDbContext dbContext)
            : base(dbContext)
        { }

        /// <summary>
        /// All users share one ReadCommitted transaction. A failure for any user leaves the whole
        /// batch uncommitted, and an empty list rebuilds the calendar of the course's users.
        /// </summary>
        protected override void Process(UsuariosAdicionadosACursoOnline message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (var idUsuario in message.IdsDosUsuarios)
                {
                    // Status is refreshed before the pending relation for each user, and both use
                    // the same course id.
                    this._dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new { IdUsuario = idUsuario, IdCurso = message.IdCursoOnline, IdCursoOnlineTraducaoIdioma = (int?)null, IdTrilha = (int?)null }, transaction: transaction);
                    this._dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new { IdUsuario = idUsuario, IdCursoOnline = message.IdCursoOnline }, transaction: transaction);
                }

                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs the calendar script as text in the given transaction. The catch only
        /// rethrows.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(UsuariosAdicionadosACursoOnline message, ITransactionWrapper transaction)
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
    }
}
