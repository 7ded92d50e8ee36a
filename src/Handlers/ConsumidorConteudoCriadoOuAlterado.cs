/*
 * Propagates content creation and changes to derived data, keyed by IdConteudo. Both events run,
 * in order, the W3 integration update (only when PossuiIntegracaoW3 is true), the translation
 * procedure and the per-content visibility procedure. A change first runs the target audience
 * hierarchy procedure, which takes no parameters. After the per-content steps, it runs the
 * calendar script inside the current transaction and commits. Creation never touches the calendar.
 */
using br.ixvanor.produto.core.eventos.Produtos.CMS;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using Rebus;
using System;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorConteudoCriadoOuAlterado : HandleMessageBase<ConteudoCriado>, IHandleMessages<ConteudoAlterado>
    {
        public ConsumidorConteudoCriadoOuAlterado(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        { }

        protected override void Process(ConteudoCriado message)
        {
            ExecutarProcedureDeAtualizacaoDaIntegracaoComAW3(message.IdConteudo);
            ExecutarProcedureTraducoes(message.IdConteudo);
            ExecutarProcedureVisibilidadeDosUsuarios(message.IdConteudo);
        }

        /// <summary>
        /// Implemented directly from Rebus IHandleMessages, while creation goes through the base
        /// Process override.
        /// </summary>
        public void Handle(ConteudoAlterado message)
        {
            // The hierarchy procedure is not keyed by the content and runs before the per-content
            // procedures.
            ExecutarProcedureAtualizarHierarquiaPublicoAlvo();
            ExecutarProcedureDeAtualizacaoDaIntegracaoComAW3(message.IdConteudo);
            ExecutarProcedureTraducoes(message.IdConteudo);
            ExecutarProcedureVisibilidadeDosUsuarios(message.IdConteudo);

            // Only the calendar script is given the transaction; the procedures above are called
            // without it.
            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// The integration procedure runs only when PossuiIntegracaoW3 is true. IdDoCurso is null
        /// here so the procedure is scoped to the content.
        /// </summary>
        private void ExecutarProcedureDeAtualizacaoDaIntegracaoComAW3(int idConteudo)
        {
            // PossuiIntegracaoW3 is checked on each call, so it is evaluated once per message.
            var possuiIntegracaoW3 = PossuiIntegracaoW3();

            if (possuiIntegracaoW3)
            {
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI, new { IdDoCurso = (int?)null, IdDoConteudo = idConteudo });
            }

        }

        public void ExecutarProcedureTraducoes(int idConteudo)
        {
            _dbContext.Execute(Queries.ExecutarProcedureTConteudoBaseTraducao, new { IdConteudoBase = idConteudo });
        }

        public void ExecutarProcedureAtualizarHierarquiaPublicoAlvo()
        {
            _dbContext.Execute(Queries.ExecutarProcedureAtualizaHierarquiaPublicosAlvo);
        }

        public void ExecutarProcedureVisibilidadeDosUsuarios(int idConteudo)
        {
            _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsConteudosBaseVisiveisPorConteudo, new { IdConteudo = idConteudo });
        }

        private void AtualizarCalendarioDosUsuarios(ConteudoAlterado message, DataAccess.Contracts.ITransactionWrapper transaction)
        {
            try
            {
                // The script is built from the whole change message and executed as returned, with
                // no parameter object.
                var script = ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                _dbContext.Execute(script, null, transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
