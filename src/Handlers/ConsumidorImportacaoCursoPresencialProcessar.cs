/*
 * Runs two import procedures for in-person courses in sequence when the trigger message arrives:
 * first the schedule import, then the participation import. The handler reads no field of the
 * message.
 */
using br.ixvanor.produto.core.eventos.Produtos.Core;
using log4net;
using System;
using System.Reflection;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorImportacaoCursoPresencialProcessar : HandleMessageBase<ImportacaoCursoPresencialProcessar>
    {
        /// <summary>
        /// The logger is named after this class, found through MethodBase reflection.
        /// </summary>
        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public ConsumidorImportacaoCursoPresencialProcessar(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(ImportacaoCursoPresencialProcessar message)
        {
            try
            {
                _dbContext.Execute("exec [dbo].[PROC_Executar_ImportacaoAgendaCursoPresencial]", new { });
                // If the schedule import throws, this participation import is skipped. The error
                // is logged and not rethrown, so Process returns normally.
                _dbContext.Execute("exec [dbo].[PROC_Executar_ImportacaoParticipacaoCursoPresencial]", new { });
            }
            catch (Exception ex)
            {
                _log.Error("Ops! Alguma coisa deu errado no processamento importação de curso presencial.", ex);
            }
        }
    }
}
