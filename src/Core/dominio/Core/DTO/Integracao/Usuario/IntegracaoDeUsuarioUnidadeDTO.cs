/*
 * Refers to the user's unit only by the client's identifier text.
 */
namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    public class IntegracaoDeUsuarioUnidadeDTO
    {
        public string IdentificadorDoCliente { get; set; }
    }
}
