/*
 * Removes a classroom class from the general calendar and from users' individual calendars when
 * the class is deleted or deactivated. Process receives any AulaEvento but writes only for the
 * AulaExcluida and AulaInativada subtypes; other subtypes pass through with no change.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;

    public class ConsumidorInativacaoOuExclusaoDeAula : HandleMessageBase<AulaEvento>
    {
        private const string sqlRemoveCursoDoCalendarioGeral = "delete from CalendarioGeralConsolidado where Tipo = 'Presencial' and IdCurso = @IdCurso and IdAula = @IdAula";

        /// <summary>
        /// Survey rows keep the course-survey link id in Identificador2 and the class in
        /// Identificador3, so the join to CursoAvaliacaoPesquisa limits them to this course. Course
        /// rows keep the course in Identificador1 and the class in Identificador2.
        /// </summary>
        private const string sqlRemoveCursoDoCalendarioIndividual = @"
            delete cic
            from CalendarioIndividualConsolidado cic (NOLOCK)
            join CursoAvaliacaoPesquisa cap (NOLOCK) on cap.Id = cic.Identificador2
            where TipoConteudo in ('CursoPresencialCatalogoAvaliacaoPesquisa' , 'CursoPresencialTrilhaAvaliacaoPesquisa')
	            and cap.IdCurso = @IdCurso and cic.Identificador3 = @IdAula;

            delete from CalendarioIndividualConsolidado
            where TipoConteudo in ('CursoPresencialCatalogo', 'CursoPresencialTrilha')
                and Identificador1 = @IdCurso and Identificador2 = @IdAula";

        public ConsumidorInativacaoOuExclusaoDeAula(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AulaEvento message)
        {
            var inativouOuExcluiu = message as AulaExcluida != null || message as AulaInativada != null;
            if (inativouOuExcluiu)
            {
                _dbContext.Execute(sqlRemoveCursoDoCalendarioGeral, new
                {
                    idCurso = message.IdCurso,
                    idAula = message.IdAula
                });

                _dbContext.Execute(sqlRemoveCursoDoCalendarioIndividual, new
                {
                    idCurso = message.IdCurso,
                    idAula = message.IdAula
                });
            }
        }
    }
}
