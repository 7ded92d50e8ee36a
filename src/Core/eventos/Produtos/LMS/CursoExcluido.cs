namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the course that was deleted.
    /// </summary>
    public class CursoExcluido
    {
        public int IdCurso { get; set; }
    }
}
