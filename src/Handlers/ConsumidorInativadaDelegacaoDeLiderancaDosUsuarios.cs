/*
 * Reacts to an InativadaDelegacaoDeLiderancaDosUsuarios message by checking, for each of the codes
 * "ao", "ap", "pdi" and "lms", whether it is in ModulosDAO.Modulos. For each code found, it runs
 * that code's user hierarchy procedure through the _dbContext from HandleMessageBase. For "lms" it
 * also recalculates course status for every user id in the message. None of these Execute calls is
 * given a transaction.
 */
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorInativadaDelegacaoDeLiderancaDosUsuarios : HandleMessageBase<InativadaDelegacaoDeLiderancaDosUsuarios>
    {
        public ConsumidorInativadaDelegacaoDeLiderancaDosUsuarios(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(InativadaDelegacaoDeLiderancaDosUsuarios message)
        {
            // The four checks are independent, so several procedures may run, in the order ao, ap,
            // pdi, lms.
            if (ModulosDAO.Modulos.Any(x=> x == "ao"))
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaAO);

            if (ModulosDAO.Modulos.Any(x => x == "ap"))
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaAP);

            if (ModulosDAO.Modulos.Any(x => x == "pdi"))
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaPDI);

            if (ModulosDAO.Modulos.Any(x => x == "lms"))
            {
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaLMS);

                // Each id gets its own call with only idUsuario set, so two ids give two calls. An
                // empty list leaves only the LMS hierarchy procedure run.
                foreach (var idDoUsuario in message.IdsDosUsuarios)
                {
                    _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
                    {
                        idUsuario = idDoUsuario,
                        idCurso = (int?)null,
                        idTurma = (int?)null,
                        idTrilha = (int?)null
                    }); 
                }
            }
        }
    }
}
