/*
 * Adds nothing to its base; its type alone marks the evaluation as inactivated.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Survey
{
    public class AvaliacaoPesquisaInativada : AvaliacaoPesquisaEvento
    {
    }
}
