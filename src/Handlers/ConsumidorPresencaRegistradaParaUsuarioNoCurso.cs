/*
 * Handles PresencaRegistradaParaUsuarioNoCurso in two ordered steps for a single user. First it
 * recalculates course status for message.IdUsuario and IdCurso. Then it asks _dbContext for a
 * ReadCommitted transaction and runs a calendar update script, built from the message, under it.
 * The status call is not given that transaction object. If the calendar step throws, Commit is
 * skipped and the using block disposes the transaction.
 */
using System;
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Dapper;
using System.Data;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorPresencaRegistradaParaUsuarioNoCurso : HandleMessageBase<PresencaRegistradaParaUsuarioNoCurso>
    {
        public ConsumidorPresencaRegistradaParaUsuarioNoCurso(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        {
        }

        /// <summary>
        /// Recalculates progress for this single user and course, with no trail given and no
        /// explicit transaction, then updates the user's calendar in a transaction of its own.
        /// </summary>
        protected override void Process(PresencaRegistradaParaUsuarioNoCurso message)
        {
            // Class and trail are null, so only the user and course narrow the recalculation.
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
            {
                idUsuario = message.IdUsuario,
                idCurso = message.IdCurso,
                idTurma = (int?)null,
                IdTrilha = (int?)null
            });

            // Obtained only after the status call has returned.
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(PresencaRegistradaParaUsuarioNoCurso message, ITransactionWrapper transaction)
        {
            try
            {
                // The script comes from the calendar helper's overload for this message type and
                // takes no parameter object.
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), null, transaction);
            }
            catch (Exception e)
            {
                // Rethrowing keeps the stack trace and prevents the Commit in Process from
                // running.
                throw;
            }
        }
    }
}
