/*
 * Rebuilds users' calendar rows when the possible approvers of a request change. Process acts only
 * when both the old and the current approver id lists have entries. It then runs the script that
 * ScriptParaAtualizacaoDoCalendarioDosUsuarios builds from the message, inside a ReadCommitted
 * transaction, and commits once the script has run.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using System;
    using System.Data;
    using System.Linq;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;

    public class ConsumidorAlteradosPossiveisAprovadoresDaSolicitacao : HandleMessageBase<AlteradosPossiveisAprovadoresDaSolicitacao>
    {
        public ConsumidorAlteradosPossiveisAprovadoresDaSolicitacao(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AlteradosPossiveisAprovadoresDaSolicitacao message)
        {
            // If either list is empty, nothing is written. Any() throws if a list is null.
            if (message.IdsDosAntigosAprovadores.Any() && message.IdsDosAprovadoresAtuais.Any())
            {
                using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
                {
                    AtualizarCalendarioDosUsuarios(message, transaction);
                    transaction.Commit();
                }
            }
        }

        private void AtualizarCalendarioDosUsuarios(AlteradosPossiveisAprovadoresDaSolicitacao message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
