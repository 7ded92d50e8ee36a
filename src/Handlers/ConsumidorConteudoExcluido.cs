/*
 * Handles a deleted-content event. When the W3 integration is on, it first refreshes the W3
 * collection for that content. In every case it then runs the base-content translation procedure
 * for the same id.
 */
using br.ixvanor.produto.core.eventos;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using br.ixvanor.produto.core.eventos.Produtos.CMS;

    public class ConsumidorConteudoExcluido : HandleMessageBase<ConteudoExcluido>
    {
        public ConsumidorConteudoExcluido(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(ConteudoExcluido message)
        {
            bool possuiIntegracaoW3 = PossuiIntegracaoW3();
            if (possuiIntegracaoW3)
            {
                // The course id is null here, so only the deleted content's id reaches the
                // procedure.
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI, new { IdDoCurso = default(int?), IdDoConteudo = message.IdConteudo });
            }

            _dbContext.Execute(Queries.ExecutarProcedureTConteudoBaseTraducao, new { IdConteudoBase = message.IdConteudo });
        }
    }
}
