/*
 * When a class date changes for a course, course status and progress are recomputed through one
 * procedure call keyed by the course id, with path and user sent as null.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAlterarDataTurmaEmCursoStatusProgresso : HandleMessageBase<AlterarDataTurmaEmCursoStatusProgresso>
    {
        public ConsumidorAlterarDataTurmaEmCursoStatusProgresso(IDbContext dbContext) : base(dbContext) { }
        protected override void Process(AlterarDataTurmaEmCursoStatusProgresso message)
        {
            // This call runs outside any explicit transaction.
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
            {
                message.IdCurso,
                IdTrilha = new int?(),
                IdUsuario = new int?()
            });
        }
    }
}
