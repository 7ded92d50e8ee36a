/*
 * One entry: the logged-in user's id and an optional, possibly null, course context id.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Survey
{
    public class Item
    {
        public int IdUsuarioLogado { get; set; }

        public int? idCursoContexto { get; set; }
    }
}
