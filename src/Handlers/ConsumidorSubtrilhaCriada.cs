/*
 * Handles a created sub-trail event by running the sub-trail translation procedure for
 * IdSubtrilha, with no transaction, exactly as the changed-event handler does.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorSubtrilhaCriada : HandleMessageBase<SubtrilhaCriada>
    {
        public ConsumidorSubtrilhaCriada(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(SubtrilhaCriada message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureTSubtrilhaTraducao, new { message.IdSubtrilha });
        }
    }
}
