/*
 * Names a content item and its new version number, plus the AtualizarStatusAIniciarSomenteNovos
 * flag.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.CMS
{
    public class ConteudoNovaVersao
    {
        public int IdConteudo { get; set; }

        public int NovaVersao { get; set; }

        public bool AtualizarStatusAIniciarSomenteNovos { get; set; }
    }
}
