/*
 * Reacts to users being removed from an assessment or survey by running a script generated from
 * the message. Process opens a read-committed transaction and hands it to
 * AtualizarCalendarioDosUsuarios. That method executes the script within the transaction. Commit
 * is reached only if the script completes.
 */
using System;
using System.Data;
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    /// <summary>
    /// Removes the listed users' calendar entries for an assessment or survey they were removed
    /// from.
    /// </summary>
    public class ConsumidorUsuariosRemovidosDaAvaliacaoOuPesquisa
        : HandleMessageBase<UsuariosRemovidosDaAvaliacaoOuPesquisa>
    {
        public ConsumidorUsuariosRemovidosDaAvaliacaoOuPesquisa(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(UsuariosRemovidosDaAvaliacaoOuPesquisa message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(
            UsuariosRemovidosDaAvaliacaoOuPesquisa message,
            ITransactionWrapper transaction)
        {
            try
            {
                // Null is passed for parameters; the generated script embeds the removed users'
                // data in its own text.
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message),
                    null,
                    transaction);
            }
            catch (Exception)
            {
                // Rethrows with the original stack, so Process skips Commit when the script fails.
                throw;
            }
        }
    }
}
