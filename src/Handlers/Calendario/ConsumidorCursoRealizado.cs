/*
 * Runs the built script inside a ReadCommitted transaction and commits only when the script did
 * not throw.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using System;
    using System.Data;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;
    
    /// <summary>
    /// Rebuilds the user's calendar entries for a course the user has taken.
    /// </summary>
    public class ConsumidorCursoRealizado : HandleMessageBase<CursoRealizado>
    {
        public ConsumidorCursoRealizado(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(CursoRealizado message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(CursoRealizado message, ITransactionWrapper transaction)
        {
            try
            {
                // The script is built in memory from the message alone, before any database call.
                var script = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // When the builder returns null or an empty string, no command is sent, and Commit
                // still runs with nothing in the transaction.
                if (!string.IsNullOrEmpty(script)) _dbContext.Execute(script, transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
