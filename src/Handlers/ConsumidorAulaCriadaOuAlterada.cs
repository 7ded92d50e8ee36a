/*
 * Handles a created-or-changed class event by running the in-person class translation procedure
 * once, passing the event's IdAula as IdAulaPresencial, with no transaction around it.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAulaCriadaOuAlterada : HandleMessageBase<AulaCriadaOuAlterada>
    {
        public ConsumidorAulaCriadaOuAlterada(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(AulaCriadaOuAlterada message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureTAulaPresencialTraducao, new { IdAulaPresencial = message.IdAula });
        }
    }
}
