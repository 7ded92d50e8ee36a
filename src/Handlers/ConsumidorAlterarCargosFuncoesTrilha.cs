/*
 * Handles a change of job roles and functions on a path. It runs three path-wide procedures in the
 * order their numbered comments give, with the history refresh first. It then rebuilds the users'
 * calendars with a generated script inside a transaction, which is committed after the script.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using System;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAlterarCargosFuncoesTrilha : HandleMessageBase<AlterarCargosFuncoesEvento>
    {
        public ConsumidorAlterarCargosFuncoesTrilha(IDbContext dbContext) : base(dbContext) { }
        /// <summary>
        /// None of the three procedure calls gets a transaction argument. The last one passes null
        /// for sub-path, user and course, so the path id is the only value it sends.
        /// </summary>
        protected override void Process(AlterarCargosFuncoesEvento message)
        {
            //1. Antes de qualquer execução, atualizar o histórico dos usuários da trilha

            _dbContext.Execute(Queries.ExecutarProcedureAtualizarHistoricoUsuariosTrilhaPorTrilha, new { message.IdTrilha });
            //2. Atualizar tudo que não seja específico de subtrilhas.
            _dbContext.Execute(Queries.ExecutarProcedureAtualizarUsuariosTrilha, new { message.IdTrilha, IdUsuario = new int?()});

            //3. Atualizar o status e o progresso dos usuários nos cursos da trilha
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
            {
                IdTrilha = message.IdTrilha,
                IdSubTrilha = new int?(),
                IdUsuario = new int?(),
                IdCurso = new int?()
            });

            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                // Commit is reached only if the calendar script returns without throwing; an
                // exception skips it and leaves the using block.
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(AlterarCargosFuncoesEvento message, ITransactionWrapper transaction)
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
