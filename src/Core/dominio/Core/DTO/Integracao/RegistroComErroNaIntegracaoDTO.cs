using System.Collections.Generic;

namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao
{
    /// <summary>
    /// A record that the Web API rejected, with the reasons.
    /// </summary>
    public class RegistroComErroNaIntegracaoDTO<T>
    {
        public RegistroDaIntegracaoDTO<T> Registro { get; set; }

        public List<ErroNaIntegracaoDTO> Erros { get; set; }
    }
}
