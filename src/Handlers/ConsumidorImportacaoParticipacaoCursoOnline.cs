/*
 * Receives online-course participation import events, but Process writes nothing to the database.
 * Any exception raised inside Process is logged at error level through log4net and is not
 * propagated.
 */
using System;
using System.Reflection;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using log4net;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorImportacaoParticipacaoCursoOnline : HandleMessageBase<ImportacaoParticipacaoCursoOnlineEvento>
    {
        /// <summary>
        /// The logger is named after the declaring type, found through reflection.
        /// </summary>
        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ConsumidorImportacaoParticipacaoCursoOnline(IDbContext dbContext) : base(dbContext)
        {

        }

        protected override void Process(ImportacaoParticipacaoCursoOnlineEvento message)
        {
            try
            {
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown.
                _log.Error("Ops! Erro na importação de particiação de curso online.", e);
            }
        }
    }
}
