/*
 * Cleans up after users leave an online course. For each user, three procedures run in order: the
 * status procedure, the one in Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, and
 * PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios. After that, one calendar script for the whole
 * message runs in a ReadCommitted transaction.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System.Data;
    using Dapper;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;

    public class ConsumidorUsuariosRemovidosDeCursoOnline : HandleMessageBase<UsuariosRemovidosDeCursoOnline>
    {
        public ConsumidorUsuariosRemovidosDeCursoOnline(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(UsuariosRemovidosDeCursoOnline message)
        {
            // Three users mean nine procedure calls, none of them given the transaction opened
            // below. An empty list skips the loop but still rebuilds the calendar.
            foreach (var usuario in message.IdsDosUsuarios)
            {
                // A null trail id is passed for every removed user, so the status procedure runs
                // without a specific trail.
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
                {
                    IdUsuario = usuario,
                    IdCurso = message.IdCursoOnline,
                    IdUsuarioInscricao = default(int?),
                    IdTrilha = (int?)null
                });

                _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new
                {
                    IdUsuario = usuario,
                    IdCursoOnline = message.IdCursoOnline
                });

                _dbContext.Execute("PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios", new
                {
                    IdCursoOnline = message.IdCursoOnline,
                    IdUsuario = usuario
                }, CommandType.StoredProcedure, true);
            }

            // The transaction is opened only after the per-user loop ends, so the rebuild runs
            // after every procedure call has returned.
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(UsuariosRemovidosDeCursoOnline message, ITransactionWrapper transaction)
        {
            // The built script is passed straight to Execute inside the caller's transaction, and
            // any exception reaches HandleMessageBase.Handle.
            _dbContext.Execute(Calendario.ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction);
        }
    }
}
