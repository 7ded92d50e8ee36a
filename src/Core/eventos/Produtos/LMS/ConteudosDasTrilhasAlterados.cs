using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Lists the ids of the trails whose contents changed.
    /// </summary>
    public class ConteudosDasTrilhasAlterados
    {
        public IEnumerable<int> IdsDasTrilhas { get; set; }
    }
}
