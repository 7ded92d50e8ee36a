/*
 * Receives AvisarVagaCurso messages and returns at once. Process has an empty body, so nothing is
 * written to the database or logged.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAvisoVaga : HandleMessageBase<AvisarVagaCurso>
    {
        public ConsumidorAvisoVaga(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(AvisarVagaCurso message)
        {
        }
    }
}
