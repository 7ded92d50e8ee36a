/*
 * Carries only the id of the user import to be processed.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class ImportacaoUsuarioProcessar
    {
        public int Id { get; set; }
    }
}
