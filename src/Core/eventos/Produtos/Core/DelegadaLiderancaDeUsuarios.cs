/*
 * Lists the ids of the users whose leadership was delegated.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class DelegadaLiderancaDeUsuarios
    {
        public IEnumerable<int> IdsDosUsuarios { get; set; }
    }
}
