/*
 * Message naming one evaluation or survey and the ids of the users added to it.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.Survey
{
    public class UsuariosAdicionadosNaAvaliacaoOuPesquisa
    {
        public int IdDaAvaliacaoOuPesquisa { get; set; }

        public IEnumerable<int> IdsDosUsuarios { get; set; }
    }
}
