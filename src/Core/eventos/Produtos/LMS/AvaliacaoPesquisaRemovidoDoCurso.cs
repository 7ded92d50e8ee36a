namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names the removed evaluation or survey, its course link id, and the course, class and course
    /// type.
    /// </summary>
    public class AvaliacaoPesquisaRemovidoDoCurso
    {
        public int IdAvaliacaoPesquisa { get; set; }

        public int IdCursoAvaliacaoPesquisa { get; set; }

        public int IdCurso { get; set; }

        public int IdAula { get; set; }

        public int TipoCurso { get; set; }
    }
}
