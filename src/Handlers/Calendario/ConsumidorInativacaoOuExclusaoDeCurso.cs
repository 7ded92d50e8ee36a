/*
 * Removes a course from the consolidated general and individual calendars when the course is
 * inactivated or deleted. Both public handlers reduce their message to the course id and call one
 * private path. That path opens a read-committed transaction and reads a W3 integration flag. If
 * the flag is set, it runs two integration queries. It then runs both delete batches and commits.
 * Every statement gets the same transaction object.
 */
using System;
using System.Data;
using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    public class ConsumidorInativacaoOuExclusaoDeCurso :
        IHandleMessages<CursoInativado>,
        IHandleMessages<CursoExcluido>
    {
        /// <summary>
        /// Drops every general-calendar row tied to the course, whatever its content type.
        /// </summary>
        private const string sqlRemoveCursoDoCalendarioGeral = @"delete from CalendarioGeralConsolidado where IdCurso = @IdCurso";

        /// <summary>
        /// The first statement clears assessment and survey rows whose Identificador2 points to a
        /// CursoAvaliacaoPesquisa of this course. The second clears the course's own catalogue and
        /// trail rows, which are keyed by Identificador1.
        /// </summary>
        private const string sqlRemoveCursoDoCalendarioIndividual = @"
            delete from cic
            from CalendarioIndividualConsolidado cic (NOLOCK)
            join CursoAvaliacaoPesquisa cap (NOLOCK) on cap.Id = cic.Identificador2 
            where cic.TipoConteudo in ('CursoOnlineCatalogoAvaliacaoPesquisa', 'CursoPresencialCatalogoAvaliacaoPesquisa', 'CursoOnlineTrilhaAvaliacaoPesquisa', 'CursoPresencialTrilhaAvaliacaoPesquisa')
                and cap.IdCurso = @IdCurso;

            delete from CalendarioIndividualConsolidado
                where TipoConteudo in ('CursoPresencialCatalogo', 'CursoOnlineCatalogo', 'CursoPresencialTrilha', 'CursoOnlineTrilha')
                and Identificador1 = @IdCurso;";

        private readonly IDbContext _dbContext;

        public ConsumidorInativacaoOuExclusaoDeCurso(IDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public void Handle(CursoExcluido message)
        {
            Handle(message.IdCurso);
        }

        public void Handle(CursoInativado message)
        {
            Handle(message.IdCurso);
        }

        private void Handle(int idCurso)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                // The flag is read inside the same transaction as the writes that follow.
                var possuiIntegracaoW3 = PossuiIntegracaoW3(transaction);
                if (possuiIntegracaoW3)
                {
                    // Only the course id is set; the trail and content ids are sent as null.
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI, new
                    {
                        @IdDoCurso = idCurso,
                        @IdTrilha = default(int?),
                        @IdDoConteudo = default(int?)
                    }, transaction);
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3ListaDeCursos, null, transaction);
                }

                _dbContext.Execute(sqlRemoveCursoDoCalendarioGeral, new { @IdCurso = idCurso }, transaction);
                _dbContext.Execute(sqlRemoveCursoDoCalendarioIndividual, new { @IdCurso = idCurso }, transaction);
                
                // Reached only if the flag query and every statement above finished without
                // throwing.
                transaction.Commit();
            }
        }

        /// <summary>
        /// True only when the query returns rows and the first value equals "true" by ordinal
        /// comparison. "True" or an empty result both give false.
        /// </summary>
        protected bool PossuiIntegracaoW3(ITransactionWrapper transaction)
        {
            var result = _dbContext.Query<string>(Queries.ObterFlagSePossuiIntegracaoW3, new { }, transaction);
            return result.Any() && result.First().Equals("true");
        }
    }
}
