/*
 * Refers to the user's department only by the client's identifier text.
 */
namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    public class IntegracaoDeUsuarioDepartamentoDTO
    {
        public string IdentificadorDoCliente { get; set; }
    }
}
