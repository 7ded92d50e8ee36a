/*
 * Starts the selection procedure for several audiences at once. It passes their ids as one
 * comma-separated string, and leaves the single-audience and visibility parameters null.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using log4net;
using System.Reflection;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorRodarAlgoritimoDeSelecao : HandleMessageBase<RodarAlgoritimoDeSelecaoEvento>
    {
        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ConsumidorRodarAlgoritimoDeSelecao(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(RodarAlgoritimoDeSelecaoEvento message)
        {
            // For ids [3, 8, 15] this yields "3,8,15", the single text parameter the procedure
            // receives.
            var idsPublicosConvertidos = string.Join(",", message.IdsPublicosAlvos);
            _dbContext.Execute(Queries.ExecutarProcedureAlgoritmoSelecaoSelecionarPAhPorPublicosAlvos,
            new { IdsPublicoAlvo = idsPublicosConvertidos, IdPublicoAlvo = (int?)null, SeguirVisibilidade = (int?)null });
        }
    }
}
