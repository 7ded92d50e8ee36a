namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Base for in-person class events: the course id and class id.
    /// </summary>
    public class TurmaPresencialEvento
    {
        public int IdCursoPresencial { get; set; }

        public int IdTurma { get; set; }
    }
}
