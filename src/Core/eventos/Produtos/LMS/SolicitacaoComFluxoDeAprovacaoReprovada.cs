using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Lists the ids of the approvers of a rejected request.
    /// </summary>
    public class SolicitacaoComFluxoDeAprovacaoReprovada
    {
        public IEnumerable<int> IdsDosAprovadores { get; set; }
    }
}
