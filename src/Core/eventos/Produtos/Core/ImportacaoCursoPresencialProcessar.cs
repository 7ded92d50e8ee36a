/*
 * Has no members, so the type alone carries the meaning.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class ImportacaoCursoPresencialProcessar
    {
    }
}
