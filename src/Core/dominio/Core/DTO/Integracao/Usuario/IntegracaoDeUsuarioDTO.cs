namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    /// <summary>
    /// A user as the Web API's integration takes and returns it.
    /// </summary>
    public class IntegracaoDeUsuarioDTO
    {
    }
}
