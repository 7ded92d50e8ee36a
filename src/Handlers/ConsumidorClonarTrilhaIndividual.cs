/*
 * Clones a learning path for a single user in three ordered procedure calls: enrol the user, clone
 * the path, then update the path's users. No transaction joins the three calls.
 */
using System;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorClonarTrilhaIndividual : HandleMessageBase<ClonarTrilhaIndividual>
    {
        public ConsumidorClonarTrilhaIndividual(IDbContext dbContext) : base(dbContext) { }
        protected override void Process(ClonarTrilhaIndividual message)
        {
            // InscritoEm takes the local server clock through DateTime.Now, not UTC.
            _dbContext.Execute(Queries.ExecutarProcedureInscreverUsuariosTrilha, new { message.IdTrilha, message.IdUsuario, InscritoEm = DateTime.Now });
            _dbContext.Execute(Queries.ExecutarProcedureClonarTrilhaIndividual, new { message.IdTrilha, message.IdUsuario});
            _dbContext.Execute(Queries.ExecutarProcedureAtualizarUsuariosTrilha, new { message.IdTrilha, message.IdUsuario});
        }
    }
}
