namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao
{
    /// <summary>
    /// The Web API's answer to an integration request, per kind of record T.
    /// </summary>
    public class ResultadoDaIntegracaoDTO<T>
    {
    }
}
