/*
 * Runs the cleanup stored procedures for a deleted course inside one ReadCommitted transaction,
 * committing only after every call has returned.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorCursoExcluido : HandleMessageBase<CursoExcluido>
    {
        public ConsumidorCursoExcluido(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(CursoExcluido message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                var possuiIntegracao = PossuiIntegracaoW3();

                // The W3 procedure runs only when PossuiIntegracaoW3 returns true. IdDoConteudo is
                // passed as null, so the message's course id is the only value given.
                if (possuiIntegracao)
                {
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIntegracaoW3AcervoPDI, new
                    {
                        IdDoCurso = message.IdCurso,
                        IdDoConteudo = (int?) null
                    },
                        transaction, useStoredProcedure: true);
                }

                // This procedure runs for every deleted course, whether or not W3 integration
                // exists. Language and user are passed as null, so only IdCurso is given.
                _dbContext.Execute(Queries.ExecutarProcedureTCursoTraducao, new
                {
                    IdCurso = message.IdCurso,
                    IdIdioma = (int?)null,
                    IdUsuario = (int?)null
                },
                    transaction, useStoredProcedure: true);

                // If either Execute throws, Commit is never reached and the using block disposes
                // the transaction without committing.
                transaction.Commit();
            }
        }
    }
}
