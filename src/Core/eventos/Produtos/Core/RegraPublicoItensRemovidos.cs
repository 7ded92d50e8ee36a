/*
 * Like the single-item removal, but with no item id: exclusion rule, type, audience and rule.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class RegraPublicoItensRemovidos
    {
        public string RegraExclusao { get; set; }

        public string Tipo { get; set; }

        public int IdPublico { get; set; }

        public int IdRegra { get; set; }
    }
}
