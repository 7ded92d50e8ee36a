/*
 * Recomputes status for a whole trail after its subtrails change, with user and course left null.
 * It then runs the calendar update script for the trail in a read-committed transaction. The
 * status procedure runs outside that transaction.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using System;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorSubtrilhasDaTrilhaAlteradas : HandleMessageBase<SubtrilhasDaTrilhaAlteradas>
    {
        public ConsumidorSubtrilhasDaTrilhaAlteradas(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(SubtrilhasDaTrilhaAlteradas message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg,
                new { IdTrilha = message.IdTrilha, Idusuario = (int?)null, IdCurso = (int?)null });

            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(SubtrilhasDaTrilhaAlteradas message, ITransactionWrapper transaction)
        {
            try
            {
                // Unlike the course-status handler, the built script is executed without checking
                // for an empty result first.
                _dbContext.Execute(Handlers.Calendario.ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message),
                    null, transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
