/*
 * Handles an automatic-enrolment event for one online course. It runs the pending-enrolment
 * procedure and then the course-status procedure, each with a null user id. Both run in one
 * ReadCommitted transaction that is committed only when both succeed.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System.Data;
using br.ixvanor.produto.mensagens.consumidor.Common;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    [OrderHandle(Order = 0)]
    public class ConsumidorUsuariosAdicionadosACursoOnlineInscicaoAutomatica : HandleMessageBase<UsuariosAdicionadosACursoOnlineInscricaoAutomatica>
    {
        public ConsumidorUsuariosAdicionadosACursoOnlineInscicaoAutomatica(IDbContext dbContext)
            : base(dbContext)
        { }

        protected override void Process(UsuariosAdicionadosACursoOnlineInscricaoAutomatica message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                // IdUsuario is null here and only the course id is set. The pending step runs
                // before the status step.
                this._dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new { IdUsuario = (int?)null, IdCursoOnline = message.IdCursoOnline }, transaction: transaction);
                this._dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new { IdUsuario = (int?)null, IdCurso = message.IdCursoOnline, IdCursoOnlineTraducaoIdioma = (int?)null, IdTrilha = (int?)null }, transaction: transaction);

                transaction.Commit();
            }
        }
    }
}
