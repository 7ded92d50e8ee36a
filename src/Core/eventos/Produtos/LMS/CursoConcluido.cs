namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names a concluded course and its type; the user id may be null.
    /// </summary>
    public class CursoConcluido
    {
        public int IdCurso { get; set; }

        public int? IdUsuario { get; set; }

        public int TipoCurso { get; set; }
    }
}
