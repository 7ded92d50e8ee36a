/*
 * Removes an online turma from the general calendar and from users' individual calendars when the
 * turma is deleted or deactivated; other TurmaOnlineEvento subtypes are ignored.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;

    public class ConsumidorInativacaoOuExclusaoDeTurmaOnline : HandleMessageBase<TurmaOnlineEvento>
    {
        private const string sqlRemoveCursoDoCalendarioGeral = "delete from CalendarioGeralConsolidado where IdCurso = @IdCurso and Tipo = 'Online' and IdTurma = @IdTurma;";

        /// <summary>
        /// Online course rows keep the course in Identificador1 and the turma in Identificador2, so
        /// catalogue and trail entries go in one statement.
        /// </summary>
        private const string sqlRemoveCursoDoCalendarioIndividual = @"
            delete from CalendarioIndividualConsolidado
                where TipoConteudo in ('CursoOnlineCatalogo', 'CursoOnlineTrilha')
                and Identificador1 = @IdCurso and Identificador2 = @IdTurma;";

        public ConsumidorInativacaoOuExclusaoDeTurmaOnline(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(TurmaOnlineEvento message)
        {
            var inativouOuExcluiu = message as TurmaOnlineExcluida != null || message as TurmaOnlineInativada != null;
            if (inativouOuExcluiu)
            {
                // The message's IdCursoOnline is bound to the @IdCurso parameter of both
                // statements.
                _dbContext.Execute(sqlRemoveCursoDoCalendarioGeral, new
                {
                    idCurso = message.IdCursoOnline,
                    idTurma = message.IdTurma
                });

                _dbContext.Execute(sqlRemoveCursoDoCalendarioIndividual, new
                {
                    idCurso = message.IdCursoOnline,
                    idTurma = message.IdTurma
                });
            }
        }
    }
}
