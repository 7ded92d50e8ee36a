namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// A facial recognition result for a course: success flag, message and status code.
    /// </summary>
    public class ReconhecimentoFacialEvento
    {
        public int IdCurso { get; set; }

        public bool Sucesso { get; set; }

        public string Mensagem { get; set; }

        public int StatusCode { get; set; }
    }
}
