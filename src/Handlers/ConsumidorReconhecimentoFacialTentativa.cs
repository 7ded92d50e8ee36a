/*
 * Records each facial recognition attempt as one row in TentativaReconhecimentoFacial, holding
 * course id, success flag, message and status code. The row is written and committed in a
 * read-committed transaction.
 */
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorReconhecimentoFacialTentativa : HandleMessageBase<ReconhecimentoFacialEvento>
    {
        public ConsumidorReconhecimentoFacialTentativa(IDbContext dbContext) : base(dbContext) { }
        /// <summary>
        /// The values are bound as parameters taken from the message, not concatenated into the SQL
        /// text.
        /// </summary>
        private const string SqlInserirTentativa = "INSERT INTO TentativaReconhecimentoFacial(IdCurso, Sucesso , Mensagem, StatusCode  ) VALUES(@IdCurso, @Sucesso, @Mensagem, @StatusCode)";


        protected override void Process(ReconhecimentoFacialEvento message)

        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                _dbContext.Execute(SqlInserirTentativa,
                    new { IdCurso = message.IdCurso, Sucesso = message.Sucesso, Mensagem = message.Mensagem, StatusCode= message.StatusCode}, transaction);
                transaction.Commit();
            }
        }
    }
}
