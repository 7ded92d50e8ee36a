/*
 * Records a successful automatic enrolment as a debug log entry with the content type and content
 * id. No database call is made.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using log4net;
using System.Reflection;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorInscricaoAutomaticaComSucesso : HandleMessageBase<InscricaoAutomaticaComSucesso>
    {
        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public ConsumidorInscricaoAutomaticaComSucesso(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(InscricaoAutomaticaComSucesso message)
        {
            // Written at Debug level, so it appears only when log4net is configured to include
            // debug output.
            _log.Debug(string.Format("Inscrição automática concluída com sucesso do conteúdo: {0} - {1}", message.TipoConteudo.ToString(), message.IdConteudo));
        }
    }
}
