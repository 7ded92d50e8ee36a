/*
 * Recalculates progress status for every user id in an
 * InscricaoDeUsuariosEmCursoPresencialAlterada message, for the message's in-person course. It
 * then runs a calendar update script built from the same message. Both steps go through one
 * ReadCommitted transaction taken from _dbContext. Commit is reached only after every step
 * succeeds. If any Execute throws, Commit is skipped and the using block disposes the transaction.
 */
using System;
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Dapper;
using System.Data;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorInscricaoDeUsuariosEmCursoPresencialAlterada : HandleMessageBase<InscricaoDeUsuariosEmCursoPresencialAlterada>
    {
        public ConsumidorInscricaoDeUsuariosEmCursoPresencialAlterada(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(InscricaoDeUsuariosEmCursoPresencialAlterada message)
        {
            using (ITransactionWrapper transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                // Every call passes the same idCurso, leaves class and trail null, and joins the
                // shared transaction. Three ids therefore give three status calls inside one unit
                // of work.
                foreach (var idDoUsuario in message.IdsDosUsuarios)
                {
                    _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
                    {
                        idUsuario = idDoUsuario,
                        idCurso = message.IdCursoPresencial,
                        idTurma = (int?)null,
                        IdTrilha = (int?)null
                    },transaction); 
                }
                // Runs after all status updates and before Commit, so calendar and status changes
                // are committed together.
                AtualizarCalendarioDosUsuarios(message, transaction);
                transaction.Commit();
            }
        }

        private void AtualizarCalendarioDosUsuarios(InscricaoDeUsuariosEmCursoPresencialAlterada message, ITransactionWrapper transaction)
        {
            try
            {
                // The SQL text comes from ScriptParaAtualizacaoDoCalendarioDosUsuarios for this
                // message, and no parameter object is passed.
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), null, transaction);
            }
            catch (Exception e)
            {
                // A plain throw keeps the original stack trace and lets the exception reach
                // Process, which then never calls Commit.
                throw;
            }
        }

    }
}
