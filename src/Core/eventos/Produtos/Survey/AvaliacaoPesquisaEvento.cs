/*
 * Base message with an evaluation id; the exclusion and inactivation messages derive from it.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Survey
{
    public class AvaliacaoPesquisaEvento
    {
        public int IdAvaliacaoPesquisa { get; set; }
    }
}
