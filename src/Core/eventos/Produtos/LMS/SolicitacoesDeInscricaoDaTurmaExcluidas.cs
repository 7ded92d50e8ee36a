using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Lists every possible approver's id for a class's deleted enrollment requests.
    /// </summary>
    public class SolicitacoesDeInscricaoDaTurmaExcluidas
    {
        public IEnumerable<int> IdsDeTodosOsPossiveisAprovadores { get; set; }
    }
}
