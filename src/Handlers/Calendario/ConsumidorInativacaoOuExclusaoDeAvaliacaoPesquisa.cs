/*
 * Removes every survey entry for a deleted or deactivated survey from all users' calendars. The
 * LIKE filter on TipoConteudo matches each survey kind (classroom or online, trail or catalogue),
 * and Identificador1 holds the survey id in those rows.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using br.ixvanor.produto.core.eventos.Produtos.Survey;
    using DataAccess.Contracts;
    using Dapper;

    public class ConsumidorInativacaoOuExclusaoDeAvaliacaoPesquisa : HandleMessageBase<AvaliacaoPesquisaEvento>
    {
        private const string sqlRemoveAvaliacaoDoCalendarioIndividual = @"
            delete from CalendarioIndividualConsolidado
                where TipoConteudo like '%AvaliacaoPesquisa%'
                and Identificador1 = @IdAvaliacaoPesquisa;";

        public ConsumidorInativacaoOuExclusaoDeAvaliacaoPesquisa(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AvaliacaoPesquisaEvento message)
        {
            // Other AvaliacaoPesquisaEvento subtypes are ignored.
            var inativouOuExcluiu = message as AvaliacaoPesquisaExcluida != null || message as AvaliacaoPesquisaInativada != null;
            if (inativouOuExcluiu)
            {
                _dbContext.Execute(sqlRemoveAvaliacaoDoCalendarioIndividual, new { idAvaliacaoPesquisa = message.IdAvaliacaoPesquisa });
            }
        }
    }
}
