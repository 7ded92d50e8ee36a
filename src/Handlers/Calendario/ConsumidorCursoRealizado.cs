namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    using System;
    using br.ixvanor.produto.core.eventos.Produtos.LMS;
    using DataAccess.Contracts;
    using Dapper;
    
    /// <summary>
    /// Process is empty, so this message is consumed with no effect.
    /// </summary>
    public class ConsumidorCursoRealizado : HandleMessageBase<CursoRealizado>
    {
        public ConsumidorCursoRealizado(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(CursoRealizado message)
        {
        }

        /// <summary>
        /// This method is not called from Process.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(CursoRealizado message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
