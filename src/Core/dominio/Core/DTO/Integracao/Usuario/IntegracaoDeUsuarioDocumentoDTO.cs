/*
 * A document's number and type, both kept as plain text strings.
 */
namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    public class IntegracaoDeUsuarioDocumentoDTO
    {
        public string Numero { get; set; }

        public string Tipo { get; set; }
    }
}
