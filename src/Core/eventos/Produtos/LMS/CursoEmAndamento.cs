using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Wraps a sequence of CursoUsuarioAndamento entries for courses in progress.
    /// </summary>
    public class CursoEmAndamento
    {
        public IEnumerable<CursoUsuarioAndamento> CursosUsuariosAndamento { get; set; }
    }
}
