/*
 * Holds the approver ids before and after a change to a request's possible approvers.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class AlteradosPossiveisAprovadoresDaSolicitacao
    {
        public IEnumerable<int> IdsDosAntigosAprovadores { get; set; }

        public IEnumerable<int> IdsDosAprovadoresAtuais { get; set; }
    }
}
