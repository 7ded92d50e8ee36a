using System;
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.mensagens.consumidor.Base;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Dapper;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorPresencaRegistradaParaUsuarioNoCurso : HandleMessageBase<PresencaRegistradaParaUsuarioNoCurso>
    {
        public ConsumidorPresencaRegistradaParaUsuarioNoCurso(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        {
        }

        /// <summary>
        /// Recalculates progress for this single user and course, with no class given and no
        /// explicit transaction.
        /// </summary>
        protected override void Process(PresencaRegistradaParaUsuarioNoCurso message)
        {
            _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new
            {
                idUsuario = message.IdUsuario,
                idCurso = message.IdCurso,
                idTurma = (int?)null
            });
        }

        private void AtualizarCalendarioDosUsuarios(PresencaRegistradaParaUsuarioNoCurso message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), null, transaction);
            }
            catch (Exception e)
            {
                throw;
            }
        }
    }
}
