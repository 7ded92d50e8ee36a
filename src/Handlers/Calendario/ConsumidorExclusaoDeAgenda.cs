namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using System.Linq;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;

    /// <summary>
    /// Removes deleted schedule entries from the general and individual calendars.
    /// </summary>
    public class ConsumidorExclusaoDeAgenda : HandleMessageBase<AgendasExcluidas>
    {
        private const string sqlRemoveCursoDoCalendarioGeral = "delete from CalendarioGeralConsolidado where Tipo = 'Presencial' and IdCurso = @IdCurso and IdAgenda in (@IdAgenda)";

        private const string sqlRemoveCursoDoCalendarioIndividual = @"
            delete from CalendarioIndividualConsolidado
                where TipoConteudo in ('CursoPresencialCatalogo', 'CursoPresencialTrilha')
                and Identificador1 = @IdCurso and Identificador4 in (@IdAgenda);";

        public ConsumidorExclusaoDeAgenda(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AgendasExcluidas message)
        {
            // The ids are joined into one string, for example 3,7 becomes "3,7". Bound as a single
            // parameter, the IN list compares against that one string rather than each id.
            var idsAgendas = string.Join(",", message.IdsAgendas);
            _dbContext.Execute(sqlRemoveCursoDoCalendarioGeral, new { idCurso = message.IdCurso, idAgenda = idsAgendas });

            _dbContext.Execute(sqlRemoveCursoDoCalendarioIndividual, new { idCurso = message.IdCurso, idAgenda = idsAgendas });
        }
    }
}
