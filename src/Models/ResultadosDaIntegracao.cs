/*
 * Holds the outcome of a user integration as one settable property typed with the user integration
 * DTO.
 */
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario;
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao;

namespace br.ixvanor.produto.mensagens.consumidor.Models
{
    public class ResultadosDaIntegracao
    {
        public ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO> ResultadoIntegracaoUsuarios { get; set; }
    }
}
