/*
 * Carries only the id of the audience rule that was created.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class RegraPublicoAlvoCriada
    {
        public int Id { get; set; }
    }
}
