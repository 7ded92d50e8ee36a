using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Lists the ids of the approvers of a cancelled request.
    /// </summary>
    public class SolicitacaoComFluxoDeAprovacaoCancelada
    {
        public IEnumerable<int> IdsDosAprovadores { get; set; }
    }
}
