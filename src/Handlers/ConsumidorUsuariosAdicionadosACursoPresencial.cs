using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System.Data;
using br.ixvanor.produto.mensagens.consumidor.Common;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    /// <summary>
    /// Handles users added to a classroom course. Order 1 places it after the Order 0 online-course
    /// handlers.
    /// </summary>
    [OrderHandle(Order = 1)]
    public class ConsumidorUsuariosAdicionadosACursoPresencial : HandleMessageBase<UsuariosAdicionadosACursoPresencial>
    {
        #region [ Construtor ]

        public ConsumidorUsuariosAdicionadosACursoPresencial(IDbContext dbContext)
            : base(dbContext)
        { }

        #endregion

        #region [ Métodos ]

        /// <summary>
        /// Course status for every listed user is refreshed in one ReadCommitted transaction. The
        /// classroom course id goes into the procedure's IdCurso parameter.
        /// </summary>
        protected override void Process(UsuariosAdicionadosACursoPresencial message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (var idUsuario in message.IdsDosUsuarios)
                {
                    // The trail id is null, so the procedure is not limited to one trail.
                    var param = new { IdUsuario = idUsuario, IdCurso = message.IdCursoPresencial, IdCursoOnlineTraducaoIdioma = (int?)null, IdTrilha = (int?)null };
                    this._dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, param, transaction: transaction);
                }

                AtualizarCalendarioDosUsuarios(message, transaction);
                // Commits only after every user and the calendar succeed. Any exception skips the
                // commit.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs the calendar script as text in the given transaction. Errors are
        /// rethrown unchanged.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(UsuariosAdicionadosACursoPresencial message, ITransactionWrapper transaction)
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
