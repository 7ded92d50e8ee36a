/*
 * Handles ObrigarOuDesobrigarAvaliacao with two passes over message.Itens. When "lms" is in
 * ModulosDAO.Modulos, the first pass recalculates course status for each item's IdUsuarioLogado,
 * with course, class and trail null. The second pass always runs. It calls the pending
 * online-course procedure only for items whose user id and idCursoContexto are both positive.
 * Every call passes true as the third argument to Execute.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.Survey;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorObrigarOuDesobrigarAvaliacao : HandleMessageBase<ObrigarOuDesobrigarAvaliacao>
    {
        public ConsumidorObrigarOuDesobrigarAvaliacao(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(ObrigarOuDesobrigarAvaliacao message)
        {          
                    if (ModulosDAO.Modulos.Any(x => x == "lms"))
                    {
                        // Items are not deduplicated, so two items with the same user cause two
                        // recalculations for that user.
                        foreach (var item in message.Itens)
                        {
                            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
                            {
                                idUsuario = item.IdUsuarioLogado,
                                idCurso = (int?)null,
                                idTurma = (int?)null,
                                IdTrilha = (int?)null
                            }, true); 
                        }
                    }
                    // This loop sits outside the "lms" check, so it runs even when that module is
                    // absent.
                    foreach (var item in message.Itens)
                    {
                        // For example, user 5 with course 12 triggers a call. A null, 0 or
                        // negative idCursoContexto, or a user id of 0, skips the item.
                        if(item.IdUsuarioLogado >0 && item.idCursoContexto != null && item.idCursoContexto > 0)
                        {
                            _dbContext.Execute(Queries.ExecutarProcedureRelCursoOnlineUsuarioPend, new
                            {
                                idUsuario = item.IdUsuarioLogado,
                                IdCursoOnline = item.idCursoContexto,
                            }, true);
                        }
                }
                    
        }

    }
}
