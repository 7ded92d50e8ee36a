namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Pairs the course with the user whose presence was recorded.
    /// </summary>
    public class PresencaRegistradaParaUsuarioNoCurso
    {
        public int IdCurso { get; set; }

        public int IdUsuario { get; set; }
    }
}
