/*
 * Ids of changed users, with flags for what changed (leader, position, status), when it changed,
 * its origin and the logged-in user; InicioStatus and IdUsuarioLogado may be null.
 */
using System;
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class UsuarioAlteradoEvento
    {
        public IEnumerable<int> IdsDosUsuarios { get; set; }

        public bool EhIntegracao { get; set; }

        public bool SeguirVisibilidade { get; set; }

        public DateTime AlteradoEm { get; set; }

        public bool LiderAlterado { get; set; }

        public bool PosicaoAlterada { get; set; }

        public bool StatusAlterado { get; set; }

        public DateTime? InicioStatus { get; set; }

        public string Origem { get; set; }

        public int? IdUsuarioLogado { get; set; }
    }
}
