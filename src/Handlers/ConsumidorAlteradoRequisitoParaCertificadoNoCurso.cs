/*
 * Reacts to a change in a course's certificate requirements. When TipoCurso is 2 and IdCurso is
 * positive, it runs the procedure in Queries.ExecutarProcedureRelCursoOnlineUsuarioPend with a
 * null user, without passing the transaction. Then, for any message, the calendar script runs in a
 * transaction from the parameterless GetCurrentTransaction overload and is committed.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System;
    using Dapper;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;

    public class ConsumidorAlteradoRequisitoParaCertificadoNoCurso : HandleMessageBase<AlteradoRequisitoParaCertificadoNoCurso>
    {
        public ConsumidorAlteradoRequisitoParaCertificadoNoCurso(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AlteradoRequisitoParaCertificadoNoCurso message)
        {
            // TipoCurso 1, or an IdCurso of 0, skips the procedure but still rebuilds the
            // calendar.
            if (message.TipoCurso == 2 && message.IdCurso > 0)
            {
                _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new { IdUsuario = default(int?), IdCursoOnline = message.IdCurso });
            }

            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(AlteradoRequisitoParaCertificadoNoCurso message, ITransactionWrapper transaction)
        {
            try
            {
                var script = Calendario.ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                // A null or empty script skips Execute, and Commit then runs on an empty
                // transaction.
                if (!string.IsNullOrEmpty(script)) _dbContext.Execute(script, transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
