/*
 * Carries only the id of the content item that was deleted.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.CMS
{
    public class ConteudoExcluido
    {
        public int IdConteudo { get; set; }
    }
}
