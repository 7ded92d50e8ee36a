/*
 * Handles a changed sub-trail event by running the sub-trail translation procedure for
 * IdSubtrilha, with no transaction. The created-event handler runs the same call.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorSubtrilhaAlterada : HandleMessageBase<SubtrilhaAlterada>
    {
        public ConsumidorSubtrilhaAlterada(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(SubtrilhaAlterada message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureTSubtrilhaTraducao, new { message.IdSubtrilha });
        }
    }
}
