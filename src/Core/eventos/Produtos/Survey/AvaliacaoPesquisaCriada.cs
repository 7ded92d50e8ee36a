/*
 * Message carrying only the id of a newly created evaluation or survey.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Survey
{
    public class AvaliacaoPesquisaCriada
    {
        public int IdAvaliacaoPesquisa { get; set; }
    }
}
