/*
 * Deletes the classroom entries for removed agendas of one course from both the general calendar
 * and the individual calendar. Each statement runs once per agenda id, outside any explicit
 * transaction, and the general calendar is cleared first.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using System.Linq;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;

    public class ConsumidorExclusaoDeAgenda : HandleMessageBase<AgendasExcluidas>
    {
        private const string sqlRemoveCursoDoCalendarioGeral = "delete from CalendarioGeralConsolidado where Tipo = 'Presencial' and IdCurso = @IdCurso and IdAgenda in (@IdAgenda)";

        /// <summary>
        /// Both classroom kinds keep the agenda id in Identificador4, so catalogue rows and trail
        /// rows go in one statement. For IdsAgendas [3, 8], each delete runs twice; an empty list
        /// sends no command.
        /// </summary>
        private const string sqlRemoveCursoDoCalendarioIndividual = @"
            delete from CalendarioIndividualConsolidado
                where TipoConteudo in ('CursoPresencialCatalogo', 'CursoPresencialTrilha')
                and Identificador1 = @IdCurso and Identificador4 in (@IdAgenda);";

        public ConsumidorExclusaoDeAgenda(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AgendasExcluidas message)
        {
            // One parameter set per agenda: Dapper runs each statement once per set, so every id is
            // bound on its own as an int.
            var idsAgendas = message.IdsAgendas.Select(idAgenda => new { idCurso = message.IdCurso, idAgenda });
            _dbContext.Execute(sqlRemoveCursoDoCalendarioGeral, idsAgendas);

            _dbContext.Execute(sqlRemoveCursoDoCalendarioIndividual, idsAgendas);
        }
    }
}
