/*
 * Removes a survey that was detached from a course or class from users' calendars, then rebuilds
 * the calendar from the same message. Both statements run in one ReadCommitted transaction, so the
 * delete and the rebuild commit together.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using System;
    using System.Data;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;

    public class ConsumidorAvaliacaoPesquisaRemovidoDoCursoOuAula : HandleMessageBase<AvaliacaoPesquisaRemovidoDoCurso>
    {
        /// <summary>
        /// Classroom rows match on survey, course-survey link and class. An IdAula of 0 matches
        /// rows whose Identificador3 is null, so only course-level entries go, while IdAula = 5
        /// removes only rows with Identificador3 = 5. Online rows ignore the class entirely.
        /// </summary>
        private const string sqlRemoveAvaliacaoDoCalendarioIndividual = @"
            delete from CalendarioIndividualConsolidado
                where TipoConteudo in('CursoPresencialTrilhaAvaliacaoPesquisa','CursoPresencialCatalogoAvaliacaoPesquisa')
                and Identificador1 = @IdAvaliacaoPesquisa and Identificador2 = @IdCursoAvaliacaoPesquisa and (Identificador3 = @IdAula or (@IdAula = 0 and Identificador3 is null));

            delete from CalendarioIndividualConsolidado
                where TipoConteudo in('CursoOnlineTrilhaAvaliacaoPesquisa','CursoOnlineCatalogoAvaliacaoPesquisa')
                and Identificador1 = @IdAvaliacaoPesquisa and Identificador2 = @IdCursoAvaliacaoPesquisa;";

        public ConsumidorAvaliacaoPesquisaRemovidoDoCursoOuAula(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AvaliacaoPesquisaRemovidoDoCurso message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(AvaliacaoPesquisaRemovidoDoCurso message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(sqlRemoveAvaliacaoDoCalendarioIndividual, new
                {
                    idAvaliacaoPesquisa = message.IdAvaliacaoPesquisa,
                    idCursoAvaliacaoPesquisa = message.IdCursoAvaliacaoPesquisa,
                    idAula = message.IdAula
                }, transaction: transaction);

                // Runs after the delete, so any rows this script writes that match the delete
                // filters are not removed again.
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
