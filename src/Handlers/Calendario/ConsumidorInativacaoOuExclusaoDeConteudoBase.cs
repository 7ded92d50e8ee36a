/*
 * Handles ConteudoExcluido and ConteudoInativado directly as Rebus handlers, without
 * HandleMessageBase, so neither its logging nor its disposal of the context wraps them. Both
 * handlers first run the procedure in Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI for
 * the content when the configuration flag is set. They then delete the content's CMSTrilha rows
 * for every user.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using Dapper;
    using br.ixvanor.produto.core.eventos.Produtos.CMS;
    using DataAccess.Contracts;
    using Rebus;
    using System.Linq;
    using Helpers;

    public class ConsumidorInativacaoOuExclusaoDeConteudoBase : IHandleMessages<ConteudoExcluido>, IHandleMessages<ConteudoInativado>
    {
        private const string sqlRemoveConteudoDoCalendarioIndividual = @"
            delete from CalendarioIndividualConsolidado
                where TipoConteudo = 'CMSTrilha'
                and Identificador1 = @IdConteudo;";

        private readonly IDbContext _dbContext;

        public ConsumidorInativacaoOuExclusaoDeConteudoBase(IDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public void Handle(ConteudoExcluido message)
        {
            var possuiIntegracao = PossuiIntegracaoW3();
            if (possuiIntegracao)
            {
                // Only the content id is passed; idTeseConteudoDigital and IdDoCurso go as null.
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI, new { idTeseConteudoDigital = default(int?), IdDoCurso = default(int?), IdDoConteudo = message.IdConteudo }, useTransaction: true);
            }
            _dbContext.Execute(sqlRemoveConteudoDoCalendarioIndividual, new
            {
                idConteudo = message.IdConteudo
            });

        }

        public void Handle(ConteudoInativado message)
        {
            var possuiIntegracao = PossuiIntegracaoW3();
            if (possuiIntegracao)
            {
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI, new { idTeseConteudoDigital = default(int?), IdDoCurso = default(int?), IdDoConteudo = message.IdConteudo }, useTransaction: true);
            }
            _dbContext.Execute(sqlRemoveConteudoDoCalendarioIndividual, new
            {
                idConteudo = message.IdConteudo
            });

        }

        /// <summary>
        /// Reads the flag through the injected context, unlike the base-class version, which opens
        /// its own connection. No row gives false. The compare is case-sensitive: 'true' gives
        /// true, and 'True' gives false.
        /// </summary>
        protected bool PossuiIntegracaoW3()
        {
            var results = _dbContext.Query<string>(Queries.ObterFlagSePossuiIntegracaoW3, new { });

            return results.Any() && results.First().Equals("true");
        }
    }
}
