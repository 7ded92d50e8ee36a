using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names an in-person course and the ids of users whose enrollment there changed.
    /// </summary>
    public class InscricaoDeUsuariosEmCursoPresencialAlterada
    {
        public int IdCursoPresencial { get; set; }

        public IEnumerable<int> IdsDosUsuarios { get; set; }
    }
}
