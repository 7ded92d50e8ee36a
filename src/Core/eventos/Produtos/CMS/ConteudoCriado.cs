/*
 * Carries only the id of the content item that was created.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.CMS
{
    public class ConteudoCriado
    {
        public int IdConteudo { get; set; }
    }
}
