/*
 * Calls the procedure in Queries.ExecutarProcedureAtualizarUsuarioEmRelCursoOnlineUsuarios for one
 * course. It calls it either once per listed user or once for the single IdUsuario, each call on
 * its own without a transaction.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System.Linq;
    using Dapper;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;

    public class ConsumidorPublicoAlvoDoUsuarioOuCursoAlterado : HandleMessageBase<PublicoAlvoDoUsuarioOuCursoAlterado>
    {
        public ConsumidorPublicoAlvoDoUsuarioOuCursoAlterado(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(PublicoAlvoDoUsuarioOuCursoAlterado message)
        {
            // The list takes precedence over IdUsuario. Ids [7, 9] give two calls, with 7 and 9,
            // and IdUsuario is ignored; an empty list gives one call with IdUsuario. A null list
            // throws in Count().
            if (message.IdsDosUsuarios.Count() > 0)
            {
                foreach (var idUsuario in message.IdsDosUsuarios)
                {
                    // ExecProc is always sent as 0, on both branches.
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarUsuarioEmRelCursoOnlineUsuarios, new
                    {
                        IdCurso = message.IdCurso,
                        IdUsuario = idUsuario,
                        ExecProc = 0
                    });
                }
            }
            else
            {
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarUsuarioEmRelCursoOnlineUsuarios, new
                {
                    IdCurso = message.IdCurso,
                    IdUsuario = message.IdUsuario,
                    ExecProc = 0
                });
            }
        }
    }
}
