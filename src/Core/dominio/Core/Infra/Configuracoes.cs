using System.Configuration;

namespace br.ixvanor.produto.core.dominio.Core.Infra
{
    public static class Configuracoes
    {
        /// <summary>
        /// The app setting under the key, or the default when the key is absent.
        /// </summary>
        public static string ObterValorDaChaveComDefault(string chave, string valorPadrao)
        {
            return ConfigurationManager.AppSettings[chave] ?? valorPadrao;
        }
    }
}
