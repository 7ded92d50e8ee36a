/*
 * Message data of four integers: an evaluation, a context id with its numeric type, and a user.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Survey
{
    public class AvaliacaoConcluida
    {
        public int IdAvaliacaoPesquisa { get; set; }

        public int IdContexto { get; set; }

        public int TipoContexto { get; set; }

        public int IdUsuario { get; set; }
    }
}
