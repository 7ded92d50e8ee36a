/*
 * Lists the ids of the target audiences to run selection for.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class RodarAlgoritimoDeSelecaoEvento
    {
        public IEnumerable<int> IdsPublicosAlvos { get; set; }
    }
}
