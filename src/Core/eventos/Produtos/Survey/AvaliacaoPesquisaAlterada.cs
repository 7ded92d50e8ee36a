/*
 * Message carrying only the id of an altered evaluation or survey.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Survey
{
    public class AvaliacaoPesquisaAlterada
    {
        public int IdAvaliacaoPesquisa { get; set; }
    }
}
