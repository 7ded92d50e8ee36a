/*
 * One affected attribute: record and logged-in user ids, attribute name, value as text, feature,
 * operation type, registration date and a separate month-year string.
 */
using System;

namespace br.ixvanor.produto.core.dominio.Core.DTO
{
    public class AtributoAfetadoDTO
    {
        public int IdRegistro { get; set; }

        public int IdUsuarioLogado { get; set; }

        public string NomeDoAtributo { get; set; }

        public string Valor { get; set; }

        public string Funcionalidade { get; set; }

        public string OperacaoTipo { get; set; }

        public DateTime DataCadastro { get; set; }

        public string MesAno { get; set; }
    }
}
