/*
 * Carries only the id of the user whose position data is updated.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class AtualizarDadosDaPosicaoEvento
    {
        public int IdUsuario { get; set; }
    }
}
