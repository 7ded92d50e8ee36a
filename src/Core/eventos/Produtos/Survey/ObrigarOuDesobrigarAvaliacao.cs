/*
 * Message carrying a list of entries, each a user with an optional course context.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.eventos.Produtos.Survey
{
    public class ObrigarOuDesobrigarAvaliacao
    {
        public IEnumerable<Item> Itens { get; set; }
    }
}
