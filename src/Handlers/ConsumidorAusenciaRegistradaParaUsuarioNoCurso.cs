/*
 * On an absence recorded for a user in a course, status and progress are recomputed for that
 * single user and course. The user's calendar is then rebuilt with a generated script inside a
 * read-committed transaction, which is committed after the script. The first procedure call is
 * made outside that transaction.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAusenciaRegistradaParaUsuarioNoCurso : HandleMessageBase<AusenciaRegistradaParaUsuarioNoCurso>
    {
        public ConsumidorAusenciaRegistradaParaUsuarioNoCurso(IDbContext dbContext) : base(dbContext) { }
        protected override void Process(AusenciaRegistradaParaUsuarioNoCurso message)
        {
            // Path and sub-path are null here, so only the user and the course carry values.
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
            {
                IdUsuario = message.IdUsuario,
                IdCurso = message.IdCurso,
                IdTrilha = new int?(),
                IdSubTrilha = new int?()
            });

            // Read committed is requested explicitly here, while the path handlers call
            // GetCurrentTransaction with no isolation argument.
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDoUsuario(message, transaction);

                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDoUsuario(AusenciaRegistradaParaUsuarioNoCurso message, ITransactionWrapper transaction)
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
