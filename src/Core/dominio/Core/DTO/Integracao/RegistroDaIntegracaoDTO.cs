namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao
{
    /// <summary>
    /// One record of an integration request, as the Web API took it.
    /// </summary>
    public class RegistroDaIntegracaoDTO<T>
    {
        public T Dados { get; set; }
    }
}
