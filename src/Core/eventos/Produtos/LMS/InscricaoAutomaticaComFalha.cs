namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// A failed automatic enrollment: content type as text, content id, and the error message.
    /// </summary>
    public class InscricaoAutomaticaComFalha
    {
        public string TipoConteudo { get; set; }

        public int IdConteudo { get; set; }

        public string MensagemErro { get; set; }
    }
}
