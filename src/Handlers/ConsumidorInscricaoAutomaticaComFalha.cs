/*
 * Records a failed automatic enrolment as an error log entry holding the content type, content id
 * and error text from the message. No database call is made.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using log4net;
using System.Reflection;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorInscricaoAutomaticaComFalha : HandleMessageBase<InscricaoAutomaticaComFalha>
    {
        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public ConsumidorInscricaoAutomaticaComFalha(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(InscricaoAutomaticaComFalha message)
        {
            // TipoConteudo is formatted through ToString, so the entry holds its text form,
            // followed by the id and the message's error text.
            _log.Error(string.Format("Algo deu errado na inscrição automática do conteúdo: {0} - {1} --- Erro: {2}", message.TipoConteudo.ToString(), message.IdConteudo, message.MensagemErro));
        }
    }
}
