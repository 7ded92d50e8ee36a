namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names a course by id, with its course type kept as text.
    /// </summary>
    public class ConfiguracaoCertificadoAlterada
    {
        public int IdCurso { get; set; }

        public string TipoCurso { get; set; }
    }
}
