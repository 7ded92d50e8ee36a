/*
 * Reacts to a leadership-delegation message by running a parameterless hierarchy procedure for
 * each module code found in ModulosDAO.Modulos. The checks are independent, so one message can
 * trigger up to four hierarchy calls. No transaction is passed, so each call stands on its own.
 */
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorDelegadaLiderancaDeUsuarios : HandleMessageBase<DelegadaLiderancaDeUsuarios>
    {
        public ConsumidorDelegadaLiderancaDeUsuarios(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(DelegadaLiderancaDeUsuarios message)
        {
            // Codes are matched by exact, case-sensitive string equality. If "ao" is absent from
            // the list, this call is skipped.
            if (ModulosDAO.Modulos.Any(x => x == "ao")) _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaAO, null, useStoredProcedure: true);
            if (ModulosDAO.Modulos.Any(x => x == "ap")) _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaAP, null, useStoredProcedure: true);
            if (ModulosDAO.Modulos.Any(x => x == "pdi")) _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaPDI, null, useStoredProcedure: true);
            // Only the lms module also recalculates per-user course status, and it does so after
            // its hierarchy procedure has run.
            if (ModulosDAO.Modulos.Any(x => x == "lms"))
            {
                _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaLMS, null, useStoredProcedure: true);

                // The status procedure runs once for each id in IdsDosUsuarios, with course,
                // language and trail passed as null. Three ids mean three calls, and an empty list
                // means none.
                foreach (int id in message.IdsDosUsuarios)
                {
                    _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
                    {
                        IdUsuario = id,
                        IdCurso = (int?) null,
                        IdIdioma = (int?) null,
                        IdTrilha = (int?) null
                    },
                        useStoredProcedure: true);
                }
            }
        }
    }
}
