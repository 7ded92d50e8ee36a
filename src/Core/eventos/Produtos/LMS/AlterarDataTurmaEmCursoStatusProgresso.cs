/*
 * Carries only the id of the course whose class dates change.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class AlterarDataTurmaEmCursoStatusProgresso
    {
        public int IdCurso { get; set; }
    }
}
