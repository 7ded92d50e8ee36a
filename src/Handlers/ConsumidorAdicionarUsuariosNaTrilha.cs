/*
 * Handles users being added to a learning path. It refreshes the path's users with one procedure
 * call, then recalculates course status and progress once for each added user, then runs a
 * generated calendar script inside a transaction and commits it. Only the calendar script gets
 * that transaction; the procedure calls before it do not.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAdicionarUsuariosNaTrilha : HandleMessageBase<AdicionarUsuariosNaTrilhaEvento>
    {
        public ConsumidorAdicionarUsuariosNaTrilha(IDbContext dbContext) : base(dbContext) { }
        /// <summary>
        /// The second procedure argument is a literal SQL NULL, so only the path id changes between
        /// calls.
        /// </summary>
        private const string SqlAtualizarStatusProgressoUsuariosTrilha = @"EXEC PROC_AtualizarUsuariosTrilha @IdTrilha, NULL";

        protected override void Process(AdicionarUsuariosNaTrilhaEvento message)
        {
            _dbContext.Execute(SqlAtualizarStatusProgressoUsuariosTrilha, new { message.IdTrilha });

            // There is one call per id in Usuarios. An empty list makes no calls here, yet the
            // calendar step still runs, and a repeated id is processed twice.
            foreach (var idUsuario in message.Usuarios)
            {
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
                {
                    IdTrilha = message.IdTrilha,
                    IdSubTrilha = new int?(),
                    IdUsuario = idUsuario,
                    IdCurso = new int?()
                });
            }

            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(AdicionarUsuariosNaTrilhaEvento message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), null, transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
