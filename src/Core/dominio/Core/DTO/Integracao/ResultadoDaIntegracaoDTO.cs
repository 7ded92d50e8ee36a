using System.Collections.Generic;

namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao
{
    /// <summary>
    /// The Web API's answer to an integration request, per kind of record T.
    /// </summary>
    public class ResultadoDaIntegracaoDTO<T>
    {
        public ResultadoDaIntegracaoDTO()
        {
            RegistrosCadastrados = new List<RegistroDaIntegracaoDTO<T>>();
            RegistrosAlterados = new List<RegistroDaIntegracaoDTO<T>>();
            RegistrosComErro = new List<RegistroComErroNaIntegracaoDTO<T>>();
        }

        /// <summary>
        /// A failure of the whole request; null when the request itself went through.
        /// </summary>
        public ErroNaIntegracaoDTO ErroGeral { get; set; }

        public List<RegistroDaIntegracaoDTO<T>> RegistrosCadastrados { get; set; }

        public List<RegistroDaIntegracaoDTO<T>> RegistrosAlterados { get; set; }

        public List<RegistroComErroNaIntegracaoDTO<T>> RegistrosComErro { get; set; }
    }
}
