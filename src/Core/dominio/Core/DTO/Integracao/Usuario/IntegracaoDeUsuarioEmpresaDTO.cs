/*
 * Refers to the user's company only by the client's identifier text.
 */
namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    public class IntegracaoDeUsuarioEmpresaDTO
    {
        public string IdentificadorDoCliente { get; set; }
    }
}
