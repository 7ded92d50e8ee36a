/*
 * Carries the list of AtributoAfetadoDTO entries, one per affected attribute of an audit.
 */
using System.Collections.Generic;
using br.ixvanor.produto.core.dominio.Core.DTO;

namespace br.ixvanor.produto.core.eventos.Produtos.Auditoria
{
    public class AuditoriaEvento
    {
        public List<AtributoAfetadoDTO> AtributosAfetados { get; set; }
    }
}
