namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names the course, the class registered or changed, and the course type.
    /// </summary>
    public class TurmaCadastradaOuAlterada
    {
        public int IdCurso { get; set; }

        public int IdTurma { get; set; }

        public int TipoCurso { get; set; }
    }
}
