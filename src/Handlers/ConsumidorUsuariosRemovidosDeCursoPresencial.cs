namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System;
    using System.Data;
    using Dapper;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using br.ixvanor.produto.mensagens.consumidor.Helpers;

    /// <summary>
    /// Handles a removal of users from a classroom course. The course status and the calendar are
    /// recomputed here. Pending records and course links are not touched, unlike the online case.
    /// </summary>
    public class ConsumidorUsuariosRemovidosDeCursoPresencial : HandleMessageBase<UsuariosRemovidosDeCursoPresencial>
    {
        public ConsumidorUsuariosRemovidosDeCursoPresencial(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(UsuariosRemovidosDeCursoPresencial message)
        {
            foreach (var usuario in message.IdsDosUsuarios)
            {
                // A null trail id is passed, the same as for online removals.
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new { IdUsuario = usuario, IdCurso = message.IdCursoPresencial, IdUsuarioInscricao = default(int?), IdTrilha = (int?)null });
            }

            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(UsuariosRemovidosDeCursoPresencial message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(Calendario.ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
