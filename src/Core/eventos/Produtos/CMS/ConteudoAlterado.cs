/*
 * Carries only the id of the content item that was changed.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.CMS
{
    public class ConteudoAlterado
    {
        public int IdConteudo { get; set; }
    }
}
