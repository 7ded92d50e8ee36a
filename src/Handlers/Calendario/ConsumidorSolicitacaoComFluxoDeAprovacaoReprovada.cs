using System;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    /// <summary>
    /// Registered for rejected approval-flow requests; Process has an empty body, so the message is
    /// consumed with no calendar change.
    /// </summary>
    public class ConsumidorSolicitacaoComFluxoDeAprovacaoReprovada
        : HandleMessageBase<SolicitacaoComFluxoDeAprovacaoReprovada>
    {
        public ConsumidorSolicitacaoComFluxoDeAprovacaoReprovada(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(SolicitacaoComFluxoDeAprovacaoReprovada message)
        {
        }

        /// <summary>
        /// Runs the calendar script built from the message inside the given transaction; any
        /// failure is rethrown unchanged to the caller.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(
            SolicitacaoComFluxoDeAprovacaoReprovada message,
            ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message),
                    null,
                    transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
