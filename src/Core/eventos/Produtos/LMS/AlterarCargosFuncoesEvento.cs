/*
 * Carries only the id of the trail whose positions are changed.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class AlterarCargosFuncoesEvento
    {
        public int IdTrilha { get; set; }
    }
}
