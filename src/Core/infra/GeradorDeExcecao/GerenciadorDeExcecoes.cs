using System;
using log4net;

namespace br.ixvanor.produto.core.infra.GeradorDeExcecao
{
    /// <summary>
    /// Publishes the exceptions that a caller handles and swallows, so that they reach the log.
    /// </summary>
    public class GerenciadorDeExcecoes
    {
        private static readonly GerenciadorDeExcecoes Instancia = new GerenciadorDeExcecoes();
        private static readonly ILog Log = LogManager.GetLogger(typeof(GerenciadorDeExcecoes));

        public static GerenciadorDeExcecoes ObtenhaInstancia()
        {
            return Instancia;
        }

        public void Publique(Exception ex)
        {
            Log.Error(ex.Message, ex);
        }
    }
}
