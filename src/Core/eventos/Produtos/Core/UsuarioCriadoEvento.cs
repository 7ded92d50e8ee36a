/*
 * Ids of created users, with creation time, an integration flag, origin text and an optional
 * logged-in user id.
 */
using System;
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class UsuarioCriadoEvento
    {
        public IEnumerable<int> IdsDosUsuarios { get; set; }

        public bool EhIntegracao { get; set; }

        public DateTime CriadoEm { get; set; }

        public string Origem { get; set; }

        public int? IdUsuarioLogado { get; set; }
    }
}
