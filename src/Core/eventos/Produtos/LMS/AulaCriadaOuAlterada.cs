/*
 * Carries only the id of the class session created or changed.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class AulaCriadaOuAlterada
    {
        public int IdAula { get; set; }
    }
}
