using System;
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    /// <summary>
    /// Registered for users removed from an assessment or survey; Process has an empty body, so the
    /// message is consumed with no calendar change.
    /// </summary>
    public class ConsumidorUsuariosRemovidosDaAvaliacaoOuPesquisa
        : HandleMessageBase<UsuariosRemovidosDaAvaliacaoOuPesquisa>
    {
        public ConsumidorUsuariosRemovidosDaAvaliacaoOuPesquisa(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(UsuariosRemovidosDaAvaliacaoOuPesquisa message)
        {
        }

        /// <summary>
        /// Runs the calendar script built from the message inside the given transaction; any
        /// failure is rethrown unchanged to the caller.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(
            UsuariosRemovidosDaAvaliacaoOuPesquisa message,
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
