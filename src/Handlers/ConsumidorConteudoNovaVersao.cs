/*
 * The AtualizarStatusAIniciarSomenteNovos flag only chooses which variants of the path and record
 * statements run. The variants add a filter requiring the record's enrolment date to be at or
 * after the server's current time. The history insert and the closing procedure, which refreshes
 * visible base-content ids for the item, are the same in both cases. Every statement is passed the
 * same transaction, so they commit or roll back together.
 */
using br.ixvanor.produto.core.eventos.Produtos.CMS;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    /// <summary>
    /// On a new content version, archives learner records, rolls back path progress, and resets
    /// the records, all in one transaction.
    /// </summary>
    public class ConsumidorConteudoNovaVersao : HandleMessageBase<ConteudoNovaVersao>
    {
        public ConsumidorConteudoNovaVersao(IDbContext dbContext) : base(dbContext) { }
        protected override void Process(ConteudoNovaVersao message)
        {
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Both branches share the history insert; they differ only in the
                    // enrolment-date filter on the next two statements.
                    if (message.AtualizarStatusAIniciarSomenteNovos)
                    {
                        // Archiving must come first. The reset below overwrites percentage, dates,
                        // status and version, so copying afterwards would store the already reset
                        // values.
                        _dbContext.Execute(InserirConteudoHistoricoQueFoiAtualizado, new { message.IdConteudo }, transaction);
                        // This path update must run before the record reset. It matches only
                        // records with a completed status, and the reset changes that status to
                        // AIniciar; in reverse order it would match nothing.
                        _dbContext.Execute(AtualizarStatusTrilhasQueContemConteudoAtualizadoSomenteNovos, new { message.IdConteudo }, transaction);
                        _dbContext.Execute(AtualizarStatusConteudoQueFoiAtualizadoSomenteNovos, new { message.IdConteudo, message.NovaVersao }, transaction);
                    }
                    else
                    {
                        _dbContext.Execute(InserirConteudoHistoricoQueFoiAtualizado, new { message.IdConteudo }, transaction);
                        _dbContext.Execute(AtualizarStatusTrilhasQueContemConteudoAtualizado, new { message.IdConteudo }, transaction);
                        _dbContext.Execute(AtualizarStatusConteudoQueFoiAtualizado, new { message.IdConteudo, message.NovaVersao }, transaction);
                    }


                    // This call runs for both branches, inside the same transaction.
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsConteudosBaseVisiveisPorConteudo, new { @IdConteudo = message.IdConteudo }, transaction);

                    transaction.Commit();
                }
                catch
                {
                    // A failure in any statement undoes every earlier one, and the exception is
                    // then rethrown to the caller.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Progress drops by a tenth of itself: for example, 80 becomes 72. Both the unaccented and
        /// the accented spelling of the completed status count. Only paths whose status is
        /// EmAndamento or Concluida are touched, and the join through TrilhaIndivItem also requires
        /// the item type to equal the content type.
        /// </summary>
        private static readonly string AtualizarStatusTrilhasQueContemConteudoAtualizado = @"
            UPDATE UT
            SET UT.Status = 'EmAndamento',
	            UT.Progresso = UT.Progresso - (UT.Progresso / 10)
            FROM ConteudoAluno CA (NOLOCK)
            JOIN ConteudoBase C (NOLOCK) ON CA.IdConteudo = C.Id
            JOIN TrilhaIndivItem TII (NOLOCK) ON TII.IdConteudo = CA.IdConteudo AND TII.TipoConteudoTrilha = C.Tipo
            JOIN TrilhaIndiv TI (NOLOCK) ON TI.Id = TII.IdTrilhaIndiv AND CA.IdUsuario = TI.IdUsuario
            JOIN UsuariosTrilha UT (NOLOCK) ON TI.IdTrilha = UT.IdTrilha AND TI.IdUsuario = UT.IdUsuario AND UT.Status IN ('EmAndamento', 'Concluida')
            WHERE (CA.Status = 'Concluido' OR CA.Status = 'Concluído')
                AND C.Id = @IdConteudo
        ";

        /// <summary>
        /// Same as the statement above, except that CA.DataInscricao must be at or after getDate(),
        /// the database server's current time.
        /// </summary>
        private static readonly string AtualizarStatusTrilhasQueContemConteudoAtualizadoSomenteNovos = @"
            UPDATE UT
            SET UT.Status = 'EmAndamento',
	            UT.Progresso = UT.Progresso - (UT.Progresso / 10)
            FROM ConteudoAluno CA (NOLOCK)
            JOIN ConteudoBase C (NOLOCK) ON CA.IdConteudo = C.Id
            JOIN TrilhaIndivItem TII (NOLOCK) ON TII.IdConteudo = CA.IdConteudo AND TII.TipoConteudoTrilha = C.Tipo
            JOIN TrilhaIndiv TI (NOLOCK) ON TI.Id = TII.IdTrilhaIndiv AND CA.IdUsuario = TI.IdUsuario
            JOIN UsuariosTrilha UT (NOLOCK) ON TI.IdTrilha = UT.IdTrilha AND TI.IdUsuario = UT.IdUsuario AND UT.Status IN ('EmAndamento', 'Concluida')
            WHERE (CA.Status = 'Concluido' OR CA.Status = 'Concluído')
                AND C.Id = @IdConteudo AND CA.DataInscricao >= getDate();
        ";

        /// <summary>
        /// Resets every record of the content whatever its status. Percentage and access count go
        /// to zero, start and end dates to null, enrolment date to now and status to AIniciar, and
        /// the round counter Rodada goes up by one, for example from 2 to 3.
        /// </summary>
        private static readonly string AtualizarStatusConteudoQueFoiAtualizado = @"
            UPDATE CA
            SET CA.PorcentagemDeConclusao = 0, 
	            CA.DataFim = NULL,                
                CA.DataInicio = NULL,
                CA.DataInscricao = getDate(),
                CA.Versao = @NovaVersao,
	            CA.Status = 'AIniciar', 
                CA.QuantidadeDeAcessos = 0,
	            CA.Rodada = CA.Rodada + 1
            FROM ConteudoAluno CA (NOLOCK)
            JOIN ConteudoBase C (NOLOCK) ON CA.IdConteudo = C.Id
            WHERE C.Id = @IdConteudo
        ";

        /// <summary>
        /// Same reset, limited by the same enrolment-date filter as the SomenteNovos path update.
        /// </summary>
        private static readonly string AtualizarStatusConteudoQueFoiAtualizadoSomenteNovos = @"
            UPDATE CA
            SET CA.PorcentagemDeConclusao = 0, 
	            CA.DataFim = NULL,                
                CA.DataInicio = NULL,
                CA.DataInscricao = getDate(),
                CA.Versao = @NovaVersao,
	            CA.Status = 'AIniciar', 
                CA.QuantidadeDeAcessos = 0,
	            CA.Rodada = CA.Rodada + 1
            FROM ConteudoAluno CA (NOLOCK)
            JOIN ConteudoBase C (NOLOCK) ON CA.IdConteudo = C.Id
            WHERE C.Id = @IdConteudo AND CA.DataInscricao >= getDate(); 
        ";


        /// <summary>
        /// Copies each record of the content column for column. The record's own Id is stored as
        /// IdConteudoAluno, so each history row points back to its source row.
        /// </summary>
        private static readonly string InserirConteudoHistoricoQueFoiAtualizado = @" 
            INSERT INTO ConteudoAlunoHistorico (TempoDecorridoMinutos,PorcentagemDeConclusao,DataInicio,DataFim,DataUltimoAcesso,
            QuantidadeDeAcessos,Status,Origem,IdConteudo,DataPrazoConclusao,Rodada,
            DataInscricao,DataConclusaoPendencias,MotivoReprovacao,DataExpiracaoCertificado,
            DataLiberacaoRenovacaoCertificado,IdUsuario,IdConteudoAluno,IdUsuarioLogado,Versao	) 
                        SELECT 
            CA.TempoDecorridoMinutos,CA.PorcentagemDeConclusao,CA.DataInicio,CA.DataFim,CA.DataUltimoAcesso,
            CA.QuantidadeDeAcessos,CA.Status,CA.Origem,CA.IdConteudo,CA.DataPrazoConclusao,CA.Rodada,
            CA.DataInscricao,CA.DataConclusaoPendencias,CA.MotivoReprovacao,CA.DataExpiracaoCertificado,
            CA.DataLiberacaoRenovacaoCertificado,CA.IdUsuario,CA.Id,CA.IdUsuarioLogado,CA.Versao
            FROM ConteudoAluno CA (NOLOCK)
            JOIN ConteudoBase C (NOLOCK) ON CA.IdConteudo = C.Id
            WHERE  C.Id = @IdConteudo
            ";
    }
}
