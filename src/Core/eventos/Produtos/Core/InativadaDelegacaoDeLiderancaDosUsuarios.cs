/*
 * Lists the ids of users whose leadership delegation was inactivated.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class InativadaDelegacaoDeLiderancaDosUsuarios
    {
        public IEnumerable<int> IdsDosUsuarios { get; set; }
    }
}
