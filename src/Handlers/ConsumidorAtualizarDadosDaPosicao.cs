/*
 * When position data changes for a user, a parameterless role-inactivation procedure runs first.
 * The position-data procedure for that user runs after it, and no transaction joins the two calls.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAtualizarDadosDaPosicao : HandleMessageBase<AtualizarDadosDaPosicaoEvento>
    {
        public ConsumidorAtualizarDadosDaPosicao(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(AtualizarDadosDaPosicaoEvento message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureInativarCargos);
            // MensagemAviso is always sent as an empty string.
            _dbContext.Execute(Queries.ExecutarProcedureAtualizarDadosDaPosicao, new { MensagemAviso = string.Empty, IdUsuario = message.IdUsuario} );
        }
    }
}
