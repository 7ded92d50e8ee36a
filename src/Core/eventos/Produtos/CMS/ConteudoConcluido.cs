/*
 * Pairs the concluded content's id with the id of the user.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.CMS
{
    public class ConteudoConcluido
    {
        public int IdConteudo { get; set; }

        public int IdUsuario { get; set; }
    }
}
