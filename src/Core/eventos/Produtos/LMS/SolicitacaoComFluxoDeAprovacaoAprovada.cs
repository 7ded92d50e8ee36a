using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Lists the ids of the approvers of an approved request.
    /// </summary>
    public class SolicitacaoComFluxoDeAprovacaoAprovada
    {
        public IEnumerable<int> IdsDosAprovadores { get; set; }
    }
}
