using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries a course id, a single user id and a list of user ids together.
    /// </summary>
    public class PublicoAlvoDoUsuarioOuCursoAlterado
    {
        public int IdCurso { get; set; }

        public int IdUsuario { get; set; }

        public IEnumerable<int> IdsDosUsuarios { get; set; }
    }
}
