/*
 * Carries only the id of the audience rule that was confirmed.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class RegraPublicoAlvoConfirmada
    {
        public int Id { get; set; }
    }
}
