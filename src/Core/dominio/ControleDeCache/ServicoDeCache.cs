using br.ixvanor.produto.mensagens.consumidor.DataAccess;

namespace br.ixvanor.produto.core.dominio.ControleDeCache
{
    /// <summary>
    /// Refreshes the caches this program keeps before the service starts: the module list that
    /// ModulosDAO loads from the Versions table.
    /// </summary>
    public class ServicoDeCache
    {
        public void Execute()
        {
            var modulos = ModulosDAO.Modulos;
        }
    }
}
