/*
 * Names an online course and the ids of the users removed from it.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class UsuariosRemovidosDeCursoOnline
    {
        public int IdCursoOnline { get; set; }

        public IEnumerable<int> IdsDosUsuarios { get; set; }
    }
}
