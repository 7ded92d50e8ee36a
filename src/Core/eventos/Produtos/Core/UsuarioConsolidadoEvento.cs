/*
 * Ids of consolidated users, with origin text and an optional logged-in user id.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class UsuarioConsolidadoEvento
    {
        public IEnumerable<int> IdsUsuarios { get; set; }

        public string Origem { get; set; }

        public int? IdUsuarioLogado { get; set; }
    }
}
