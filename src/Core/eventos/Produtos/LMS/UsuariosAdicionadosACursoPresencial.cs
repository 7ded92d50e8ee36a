using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names an in-person course and the ids of the users added to it.
    /// </summary>
    public class UsuariosAdicionadosACursoPresencial
    {
        public int IdCursoPresencial { get; set; }

        public IEnumerable<int> IdsDosUsuarios { get; set; }
    }
}
