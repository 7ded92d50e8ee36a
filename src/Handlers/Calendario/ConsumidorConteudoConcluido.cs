/*
 * Removes one completed content's 'CMSTrilha' row from a single user's calendar; other users keep
 * theirs. The delete goes through the context without an explicit transaction.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using Dapper;
    using br.ixvanor.produto.core.eventos.Produtos.CMS;
    using DataAccess.Contracts;

    public class ConsumidorConteudoConcluido : HandleMessageBase<ConteudoConcluido>
    {
        private const string sqlRemoveConteudoDoCalendarioIndividual = @"
            delete from CalendarioIndividualConsolidado
                where TipoConteudo = 'CMSTrilha'
                and Identificador1 = @IdConteudo
                and IdUsuario = @IdUsuario;";

        public ConsumidorConteudoConcluido(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(ConteudoConcluido message)
        {
            // For CMSTrilha rows, Identificador1 holds the content id.
            _dbContext.Execute(sqlRemoveConteudoDoCalendarioIndividual, new
            {
                idConteudo = message.IdConteudo,
                IdUsuario = message.IdUsuario
            });

        }
    }
}
