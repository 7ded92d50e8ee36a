namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the course that was inactivated.
    /// </summary>
    public class CursoInativado
    {
        public int IdCurso { get; set; }
    }
}
