/*
 * When a responsible body is created or altered, its translation procedure runs inside a
 * read-committed transaction, which is then committed.
 */
using System.Data;
using br.ixvanor.produto.core.eventos;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorOrgaoResponsavelCriadoOuAlterado : HandleMessageBase<OrgaoResponsavelCriadoOuAlterado>
    {
        public ConsumidorOrgaoResponsavelCriadoOuAlterado(IDbContext dbContext) : base(dbContext) { }
        protected override void Process(OrgaoResponsavelCriadoOuAlterado message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                _dbContext.Execute(Queries.ExecutarProcedureTOrgaoResponsavelTraducao, new { message.IdOrgaoResponsavel }, transaction);
                // Commit is reached only if the procedure call returns without throwing.
                transaction.Commit();
            }
        }
    }
}
