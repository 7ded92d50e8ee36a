/*
 * Handles a dispensation recorded for a user in a course. It first recalculates that user's status
 * for the course, then updates users' calendars with a script built from the message. The status
 * call runs outside the transaction, so it stays applied even if the calendar step later fails.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;
using System.Diagnostics.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorDispensaRegistradaParaOUsuarioNoCurso : HandleMessageBase<DispensaRegistradaParaOUsuarioNoCurso>
    {
        public ConsumidorDispensaRegistradaParaOUsuarioNoCurso(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(DispensaRegistradaParaOUsuarioNoCurso message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
            {
                IdUsuario = message.IdUsuario,
                IdCurso = message.IdCurso,
                IdTrilha = (int?)null,
                IdIdioma = (int?)null
            },
            useStoredProcedure: true);

            // The calendar update and Commit share this transaction. An exception from
            // AtualizarCalendarioDosUsuarios means Commit is skipped.
            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(DispensaRegistradaParaOUsuarioNoCurso message, ITransactionWrapper transaction)
        {
            try
            {
                // The text built from the message is executed as a stored procedure call with no
                // parameters, inside the caller's transaction.
                var scriptSql = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);

                _dbContext.Execute(scriptSql,
                    null,
                    transaction,
                    useStoredProcedure: true);
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace, so the exception still propagates
                // to Process and prevents the commit.
                throw;
            }
        }
    }
}
