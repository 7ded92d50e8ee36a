/*
 * Keeps survey translations in step by running ExecutarProcedureTAvaliacaoPesquisaTraducao
 * whenever a survey is created or changed. Only the survey id is passed on.
 */
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using br.ixvanor.produto.mensagens.consumidor.Common;
using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAvaliacaoPesquisaCriadaOuAlterada : HandleMessageBase<AvaliacaoPesquisaCriada>, IHandleMessages<AvaliacaoPesquisaAlterada>
    {
        public ConsumidorAvaliacaoPesquisaCriadaOuAlterada(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(AvaliacaoPesquisaCriada message)
        {
            ExecutarProcedureTraducoes(message.IdAvaliacaoPesquisa);
        }

        /// <summary>
        /// This method is implemented directly from the Rebus IHandleMessages interface rather than
        /// through the base class's Process override. That is how the second event type reaches the
        /// same procedure as creation.
        /// </summary>
        public void Handle(AvaliacaoPesquisaAlterada message)
        {
            ExecutarProcedureTraducoes(message.IdAvaliacaoPesquisa);
        }

        /// <summary>
        /// Both events take the same path, keyed by the survey id passed as IdAvaliacaoPesquisa.
        /// </summary>
        public void ExecutarProcedureTraducoes(int idAvaliacaoPesquisa)
        {
            _dbContext.Execute(Queries.ExecutarProcedureTAvaliacaoPesquisaTraducao, new { IdAvaliacaoPesquisa = idAvaliacaoPesquisa });
        }
    }
}
