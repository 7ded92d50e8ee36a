/*
 * Names a trail by id and the ids of the users to add.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    public class AdicionarUsuariosNaTrilhaEvento
    {
        public int IdTrilha { get; set; }

        public IEnumerable<int> Usuarios { get; set; }
    }
}
