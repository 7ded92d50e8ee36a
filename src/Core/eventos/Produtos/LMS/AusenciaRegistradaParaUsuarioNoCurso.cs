namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Pairs the course with the user for whom an absence was recorded.
    /// </summary>
    public class AusenciaRegistradaParaUsuarioNoCurso
    {
        public int IdCurso { get; set; }

        public int IdUsuario { get; set; }
    }
}
