/*
 * Deleting a sub-path first recalculates users' progress for it and then deletes it, both calls
 * keyed by the sub-path id.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorExcluirSubTrilha : HandleMessageBase<ExcluirSubTrilha>
    {
        public ConsumidorExcluirSubTrilha(IDbContext dbContext) : base(dbContext) { }
        protected override void Process(ExcluirSubTrilha message)
        {
            // This call stays before the deletion, so the calculation runs while the sub-path
            // still exists.
            _dbContext.Execute(Queries.ExecutarProcedureCalcularProgressoUsuarios, new { message.IdSubTrilha });
            _dbContext.Execute(Queries.ExecutarProcedureExcluirSubTrilha, new { message.IdSubTrilha });
        }
    }
}
