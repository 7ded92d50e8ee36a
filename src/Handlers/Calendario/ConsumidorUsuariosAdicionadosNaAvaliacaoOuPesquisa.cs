/*
 * Reacts to users being added to an assessment or survey by running a script generated from the
 * message. Process opens a read-committed transaction and passes it to
 * AtualizarCalendarioDosUsuarios. That method executes the script in the transaction. The
 * transaction is committed only when the script returns normally.
 */
using System;
using System.Data;
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    /// <summary>
    /// Rebuilds the listed users' calendar entries for an assessment or survey they were added to.
    /// </summary>
    public class ConsumidorUsuariosAdicionadosNaAvaliacaoOuPesquisa
        : HandleMessageBase<UsuariosAdicionadosNaAvaliacaoOuPesquisa>
    {
        public ConsumidorUsuariosAdicionadosNaAvaliacaoOuPesquisa(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(UsuariosAdicionadosNaAvaliacaoOuPesquisa message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(
            UsuariosAdicionadosNaAvaliacaoOuPesquisa message,
            ITransactionWrapper transaction)
        {
            try
            {
                // The script is generated from the message and executed with null parameters, so
                // its text carries the added users' data.
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message),
                    null,
                    transaction);
            }
            catch (Exception)
            {
                // The catch only rethrows, so a failure propagates before Commit runs.
                throw;
            }
        }
    }
}
