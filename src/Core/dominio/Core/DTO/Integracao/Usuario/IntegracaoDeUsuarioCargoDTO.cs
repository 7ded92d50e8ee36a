/*
 * Refers to the user's position only by the client's identifier text.
 */
namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    public class IntegracaoDeUsuarioCargoDTO
    {
        public string IdentificadorDoCliente { get; set; }
    }
}
