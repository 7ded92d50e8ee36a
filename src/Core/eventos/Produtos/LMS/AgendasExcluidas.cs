/*
 * Lists the ids of deleted schedules together with their course's id.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class AgendasExcluidas
    {
        public IEnumerable<int> IdsAgendas { get; set; }

        public int IdCurso { get; set; }
    }
}
