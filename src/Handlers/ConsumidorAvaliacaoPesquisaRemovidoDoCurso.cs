/*
 * Calls PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios when a survey leaves a TipoCurso 2 course
 * with a positive IdCurso; any other message changes nothing here. Calendar cleanup for this same
 * message type is done by ConsumidorAvaliacaoPesquisaRemovidoDoCursoOuAula.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System.Data;
    using Dapper;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;

    public class ConsumidorAvaliacaoPesquisaRemovidoDoCurso : HandleMessageBase<AvaliacaoPesquisaRemovidoDoCurso>
    {
        public ConsumidorAvaliacaoPesquisaRemovidoDoCurso(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(AvaliacaoPesquisaRemovidoDoCurso message)
        {
            if (message.TipoCurso == 2 && message.IdCurso > 0)
            {
                _dbContext.Execute("PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios", new { IdCursoOnline = message.IdCurso }, CommandType.StoredProcedure, true);
            }
        }
    }
}
