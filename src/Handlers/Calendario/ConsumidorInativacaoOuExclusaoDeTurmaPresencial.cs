/*
 * Removes a classroom turma from the general calendar and from users' individual calendars when
 * the turma is deleted or deactivated; other TurmaPresencialEvento subtypes are ignored.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;

    public class ConsumidorInativacaoOuExclusaoDeTurmaPresencial : HandleMessageBase<TurmaPresencialEvento>
    {
        private const string sqlRemoveCursoDoCalendarioGeral = "delete from CalendarioGeralConsolidado where IdCurso = @IdCurso and Tipo = 'Presencial' and IdTurma = @IdTurma;";

        /// <summary>
        /// Catalogue rows keep the turma in Identificador3, but trail rows hold only an agenda id
        /// in Identificador4. Trail rows are therefore found through the Agenda rows whose
        /// IdTurmaPresencial is this turma. If those Agenda rows are already gone when the message
        /// is handled, no trail row matches.
        /// </summary>
        private const string sqlRemoveCursoDoCalendarioIndividual = @"
            delete from CalendarioIndividualConsolidado
                where TipoConteudo = 'CursoPresencialCatalogo'
                and Identificador1 = @IdCurso and Identificador3 = @IdTurma;

            with idsAgendas as (
	            select a.Id from Agenda (NOLOCK) a where a.IdTurmaPresencial = @idTurma	
            ) 
            delete from CalendarioIndividualConsolidado
            where TipoConteudo = 'CursoPresencialTrilha'
            and Identificador1 = @IdCurso and Identificador4 in (select id from idsAgendas);";

        public ConsumidorInativacaoOuExclusaoDeTurmaPresencial(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(TurmaPresencialEvento message)
        {
            var inativouOuExcluiu = message as TurmaPresencialExcluida != null || message as TurmaPresencialInativada != null;
            if (inativouOuExcluiu)
            {
                // The general calendar is cleared first, then the individual one, each in its own
                // call.
                _dbContext.Execute(sqlRemoveCursoDoCalendarioGeral, new
                {
                    idCurso = message.IdCursoPresencial,
                    idTurma = message.IdTurma
                });

                _dbContext.Execute(sqlRemoveCursoDoCalendarioIndividual, new
                {
                    idCurso = message.IdCursoPresencial,
                    idTurma = message.IdTurma
                });
            }
        }
    }
}
