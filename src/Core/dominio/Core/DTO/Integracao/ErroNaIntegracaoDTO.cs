/*
 * One error message, used as ResultadoDaIntegracaoDTO.ErroGeral and in each rejected record's
 * Erros.
 */
namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao
{
    public class ErroNaIntegracaoDTO
    {
        public string MensagemDeErro { get; set; }
    }
}
