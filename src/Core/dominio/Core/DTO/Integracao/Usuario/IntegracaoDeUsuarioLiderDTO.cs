namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    /// <summary>
    /// The leader is found by document.
    /// </summary>
    public class IntegracaoDeUsuarioLiderDTO
    {
        public IntegracaoDeUsuarioDocumentoDTO Documento { get; set; }
    }
}
