/*
 * Runs the online-course import stored procedure when an ImportacaoCursoOnlineProcessar message
 * arrives; the handler reads no field of the message.
 */
using br.ixvanor.produto.core.eventos.Produtos.Core;
using log4net;
using System;
using System.Reflection;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorImportacaoCursoOnlineProcessar : HandleMessageBase<ImportacaoCursoOnlineProcessar>
    {
        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public ConsumidorImportacaoCursoOnlineProcessar(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(ImportacaoCursoOnlineProcessar message)
        {
            try
            {
                // The procedure is invoked through an exec statement with an empty parameter
                // object rather than CommandType.StoredProcedure.
                _dbContext.Execute("exec [dbo].[PROC_Executar_ImportacaoCursoOnline]", new { });
            }
            catch (Exception ex)
            {
                // The exception is logged through log4net and not rethrown, so Process returns
                // normally.
                _log.Error("Ops! Alguma coisa deu errado no processamento importação de curso online.", ex);
            }
        }
    }
}
