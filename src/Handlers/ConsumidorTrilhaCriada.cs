/*
 * Runs the first three steps of the trail-change handler for a newly created trail: visible-trail
 * ids, audience hierarchy and translations. It creates no user enrolments and does no calendar
 * update.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorTrilhaCriada : HandleMessageBase<TrilhaCriada>
    {
        public ConsumidorTrilhaCriada(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(TrilhaCriada message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsTrilhasVisiveisPorTrilha,
                new { IdTrilha = message.IdTrilha });

            // These two calls pass CommandType.Text explicitly, whereas the first call relies on
            // the two-argument overload.
            _dbContext.Execute(Queries.ExecutarProcedureAtualizaHierarquiaPublicosAlvo, null,
                CommandType.Text);

            _dbContext.Execute(Queries.ExecutarProcedureTTrilhaTraducao,
                new { IdTrilha = message.IdTrilha }, CommandType.Text);
        }
    }
}
