namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Base for online class events: the online course id and class id.
    /// </summary>
    public class TurmaOnlineEvento
    {
        public int IdCursoOnline { get; set; }

        public int IdTurma { get; set; }
    }
}
