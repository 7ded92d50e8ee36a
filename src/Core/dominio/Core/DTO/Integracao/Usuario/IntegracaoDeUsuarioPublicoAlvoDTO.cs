/*
 * Refers to one target audience by the client's identifier text; users hold a list.
 */
namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    public class IntegracaoDeUsuarioPublicoAlvoDTO
    {
        public string IdentificadorDoCliente { get; set; }
    }
}
