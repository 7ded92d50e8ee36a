/*
 * When the settings of a mandatory path change, a single translation procedure runs for the
 * changed configuration id, outside any explicit transaction.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorConfiguracoesTrilhaMandatoriaAlterada : HandleMessageBase<ConfiguracoesTrilhaMandatoriaAlteradaEvento>
    {
        public ConsumidorConfiguracoesTrilhaMandatoriaAlterada(IDbContext dbContext) : base(dbContext) { }
        protected override void Process(ConfiguracoesTrilhaMandatoriaAlteradaEvento message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureTConfiguracoesTrilhaMandatoriaTraducao, new { message.IdConfiguracao });
        }
    }
}
