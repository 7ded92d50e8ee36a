/*
 * Recalculates certificate expiry when a course's certificate settings change, choosing stored
 * procedures by the TipoCurso string. "Online" courses get the recalculation followed by
 * PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios, while "Presencial" courses get only the
 * recalculation.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using System;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorConfiguracaoCertificadoAlterada : HandleMessageBase<ConfiguracaoCertificadoAlterada>
    {
        public ConsumidorConfiguracaoCertificadoAlterada(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(ConfiguracaoCertificadoAlterada message)
        {
            try
            {
                // The comparison is exact and case-sensitive. Any other value, including null or
                // "online", runs no procedure, and the handler returns normally.
                if (message.TipoCurso == "Online")
                {
                    // With CommandType.StoredProcedure, the procedure name is sent as is and the
                    // anonymous object supplies its named parameters.
                    _dbContext.Execute("PROC_RecalcularExpiracaoCertificado", new { IdCurso = message.IdCurso, TipoCurso = "Online" }, commandType: CommandType.StoredProcedure);
                    _dbContext.Execute("PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios", new { IdCurso = message.IdCurso }, commandType: CommandType.StoredProcedure);
                }

                if (message.TipoCurso == "Presencial")
                {
                    _dbContext.Execute("PROC_RecalcularExpiracaoCertificado", new { IdCurso = message.IdCurso, TipoCurso = "Presencial" }, commandType: CommandType.StoredProcedure);
                }

            }
            catch (Exception ex)
            {
                // Exceptions are written to the console and rethrown, so the bus retries the
                // message.
                Console.WriteLine(ex.Message);
                throw;
            }

        }
    }
}
