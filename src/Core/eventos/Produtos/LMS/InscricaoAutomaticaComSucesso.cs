namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// A successful automatic enrollment, given by content type text and id.
    /// </summary>
    public class InscricaoAutomaticaComSucesso
    {
        public string TipoConteudo { get; set; }

        public int IdConteudo { get; set; }
    }
}
