namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names the evaluation or survey added, the course and its numeric type.
    /// </summary>
    public class AvaliacaoPesquisaAdicionadoNoCurso
    {
        public int IdAvaliacaoPesquisa { get; set; }

        public int IdCurso { get; set; }

        public int TipoCurso { get; set; }
    }
}
