/*
 * Carries only the id of the content item that was inactivated.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.CMS
{
    public class ConteudoInativado
    {
        public int IdConteudo { get; set; }
    }
}
