/*
 * Base for class events, naming the course and the class by id.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class AulaEvento
    {
        public int IdCurso { get; set; }

        public int IdAula { get; set; }
    }
}
