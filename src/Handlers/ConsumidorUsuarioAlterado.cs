/*
 * Reacts to a user-changed event by running a chain of stored procedures for each user id. These
 * recalculate hierarchy, visibility, auto-enrollment, trails and course status, then add a history
 * row and refresh the leader name. Which steps run depends on the modules present in
 * ModulosDAO.Modulos, the W3 integration check and flags on the event. After the loop, a batched
 * visibility procedure can run in its own ReadCommitted transaction for all ids at once. A
 * calendar script then runs in a second transaction. Events flagged as integration are skipped
 * entirely.
 */
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Common;
using log4net;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;


namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorUsuarioAlterado : HandleMessageBase<UsuarioAlteradoEvento>
    {
        /// <summary>
        /// The logger is named after the declaring type, resolved by reflection.
        /// </summary>
        private ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passes NULL as the procedure's first argument and the user id as its second, so the
        /// update is scoped to one user.
        /// </summary>
        const string SqlAtualizarStatusUsuariosTrilha = @"EXEC PROC_AtualizarUsuariosTrilha NULL, @IdUsuario";

        public ConsumidorUsuarioAlterado(IDbContext dbContext) : base(dbContext) { }
        protected override void Process(UsuarioAlteradoEvento message)
        {
            // Integration events produce no work here: no procedures, no history and no calendar
            // update.
            if (!message.EhIntegracao)
            {
                // Built before the loop for the batched visibility call; ids 5, 7 and 9 give
                // "5,7,9".
                var idsUsuarios = string.Join(",", message.IdsDosUsuarios);

                // Cálculos de Visibilidade
                foreach (var idUsuario in message.IdsDosUsuarios)
                {
                    // 2021/04/19 - Correção no nome do módulo, inicialmente consumidor considerava "PDI", porém nas configurações da empresa e na tabela Módulo está "pdi"
                    if (ModulosDAO.Modulos.Any(x => x == "pdi"))
                        _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaPDI);

                    // 2021/04/19 - Correção no nome do módulo, inicialmente consumidor considerava "LMS", porém nas configurações da empresa e na tabela Módulo está "lms"
                    if (ModulosDAO.Modulos.Any(x => x == "lms"))
                    {
                        // These parameterless procedures sit inside the loop, so an event with
                        // three user ids runs each of them three times.
                        _dbContext.Execute(Queries.ExecutarProcedureInativarCargos);
                        // Scopes the position update to this single user and passes an empty
                        // Usuarios list.
                        _dbContext.Execute(Queries.ExecutarProcedureAtualizarDadosDaPosicao, new { IdUsuario = idUsuario, Usuarios = string.Empty });
                        _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaLMS);
                    }

                    // SeguirVisibilidade is 1 only when the event asks to follow visibility, and 0
                    // otherwise.
                    _dbContext.Execute(Queries.ExecutarProcedureAlgoritmoSelecaoParaUsuario, new { IdUsuario = idUsuario, SeguirVisibilidade = message.SeguirVisibilidade ? 1 : 0 });
                    // Runs for every user whatever the modules are, after the selection algorithm
                    // call just above it.
                    _dbContext.Execute(Queries.ExecutarProcedureGerarUsuariosTrilhaInscricaoAutomatica, new { IdUsuario = idUsuario });

                    // Evaluated again on each iteration, so the check runs once per user id.
                    var possuiIntegracaoW3 = PossuiIntegracaoW3();
                    if (possuiIntegracaoW3)
                    {
                        _dbContext.Execute(Queries.ExecutarProcedureAtualizarConteudosUsuarioW3AcervoPDI, new { IdUsuario = idUsuario });
                    }

                    #region "Cursos, Conteudos e Trilhas por Usuario"

                    // These three calls refresh the cached visible course, base-content and trail
                    // ids for the user, after the selection and enrollment steps above.
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsCursosVisiveis, new { IdUsuario = idUsuario });
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsConteudosBaseVisiveis, new { IdUsuario = idUsuario });
                    _dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsTrilhasVisiveis, new { IdUsuario = idUsuario });
                    #endregion Cursos, Conteudos e Trilhas por Usuario

                    // 2021/04/19 - Correção no nome do módulo, inicialmente consumidor considerava "LMS", porém nas configurações da empresa e na tabela Módulo está "lms"
                    if (ModulosDAO.Modulos.Any(x => x == "lms"))
                    {
                        #region Trilhas individuais por perfil
                        // ********************************************************************************************************************
                        // Aqui sempre serão geradas as trilhas individuais, pois sempre será atribuída a desatribuída uma trilha por perfil
                        // ********************************************************************************************************************

                        //inclui os vínculos da trilha por perfil
                        _dbContext.Execute(Queries.SqlInserirIndividualUsuariosTrilha, new { IdUsuario = idUsuario, InscritoEm = message.AlteradoEm });
                                                
                        //atualiza o historico
                        _dbContext.Execute(Queries.ExecutarProcedureAtualizarHistoricoUsuariosTrilhaPorUsuario, new { IdUsuario = idUsuario });

                        // clonar trilha Individual
                        _dbContext.Execute(Queries.ExecutarProcedureClonarTrilhaIndividual, new { IdTrilha = (int?)null, IdUsuario = idUsuario });

                        // atualizar status usuario trilha
                        _dbContext.Execute(SqlAtualizarStatusUsuariosTrilha, new { idUsuario });

                        // Only the user id is set; empresa, base empresa, course and trail are
                        // passed as null.
                        _dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new { idUsuario = idUsuario, idEmpresa = (int?)null, idEmpresaBase = (int?)null, idCurso = (int?)null, idTrilha = (int?)null });

                        // Esta procedure atualizar todas as inscrições automáticas do curso com o agendamento como Sim,
                        // tanto para novas inscrições quanto para inscrições que o curso já é existente.
                        _dbContext.Execute(Queries.ExecutarProcedureRelCurOnUsuNaoInscrPend, new { IdUsuario = idUsuario, IdEmpresa = (int?)null, IdCursoOnline = (int?)null });

                        #endregion Trilhas individuais por perfil
                    }

                    //Inserir o usuario historico
                    SaveUserHistory(message, idUsuario);

                    // atualizar nome do líder caso tenha alteração do líder
                    if (message.LiderAlterado)
                    {
                        // Runs after the history row is saved, and only for events that report a
                        // leader change.
                        AtualizarNomeLider(idUsuario);
                    }
                }

                // Cálculo de Pertencimento
                if (message.SeguirVisibilidade)
                {
                    // Everything in the loop above executes without a transaction.
                    using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
                    {
                        // The procedure gets IdUsuario 0 together with the comma-separated id
                        // list, so it runs once for all users of the event.
                        var atributos = new
                        {
                            IdUsuario = 0, 
                            IdsUsuario = idsUsuarios
                        };
                        _dbContext.Execute(Queries.ExecutarProcedureAtualizarSeguirVisibilidade, atributos, transaction);
                        // Commit is reached only when the procedure succeeds; on an exception the
                        // using block disposes the transaction without committing.
                        transaction.Commit();
                    }
                }

                // Uses the default isolation level from GetCurrentTransaction, unlike the
                // ReadCommitted one above, and commits only when the calendar script runs without
                // throwing.
                using (var transaction = _dbContext.GetCurrentTransaction())
                {
                    AtualizarCalendarioDosUsuarios(message, transaction);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Writes one 'Edição' history row for the given user.
        /// </summary>
        private int SaveUserHistory(UsuarioAlteradoEvento evento, int idUsuario)
        {
            // The == comparisons above are ordinal and case-sensitive, so module names must appear
            // as "pdi" and "lms" exactly; the history step that starts here runs regardless of
            // modules.
            _log.Debug("Iniciado processamento do historico do usuario.");
            // StatusStart gets the event's InicioStatus and StatusEnd gets the consumer's local
            // time only when StatusAlterado is set, otherwise both are null. DataExecucao uses the
            // server's GETDATE(), and Responsavel falls back to an empty string when the logged-in
            // user id matches no user. The integer result of Execute is returned but Process
            // ignores it.
            return Watcher.Run(() =>
            {
                // The leader joins are LEFT JOINs over the user's open position history row and its
                // open leader row, so one user yields one inserted row, with null leader columns when
                // none match. GruposAcesso is a comma-separated list built with FOR XML PATH and
                // ends with ", ".
                return _dbContext.Execute(@"
                    INSERT INTO UsuarioHistorico(IdUsuario,
						                     Nome,
						                     Login,
						                     DataNascimento,
						                     Email,
						                     DataAdmissao,
						                     DataDemissao,
						                     DataCadastro,
						                     Perfil,
						                     Status,
						                     Matricula,
						                     GruposAcesso,
						                     IdEmpresa,
						                     NomeEmpresa,
						                     IdDepartamento,
						                     NomeDepartamento,
						                     IdCargo,
						                     NomeCargo,
						                     IdNivelCargo,
						                     NomeNivelCargo,
						                     NomeLider,
						                     InicioStatus,
						                     TerminoStatus,
						                     IdIdioma,
						                     Acao,
						                     Origem,
						                     IdOrigem,
						                     DataExecucao,
						                     MudouPosicao,
						                     MudouLider,
						                     MudouStatus,
						                     NovoCadastro,
						                     EhUltimo,
						                     Documento,
						                     TipoDocumento,
						                     DocumentoLider,
						                     TipoDocumentoLider,
						                     Responsavel)
                    SELECT u.IdPessoa,
                       u.Nome,
                       u.Login,
                       u.DataNascimento,
                       u.Email,
                       u.DataAdmissao,
                       u.DataDemissao,
                       u.DataCadastro,
                       u.Perfil,
                       u.Status,
                       u.Matricula,
                       (SELECT TOP(1) 
					                    (SELECT gat.Nome + ', ' 
					                         FROM GrupoAcessoTraducao gat (NOLOCK) 
					                         JOIN UsuarioGruposDeAcesso uga (NOLOCK)
						                       ON gat.IdGrupoAcesso = uga.IdGrupoAcesso
						                      AND uga.IdUsuario = u.IdPessoa
						                      AND gat.IdIdioma = u.IdIdioma FOR XML PATH(''))
                       ) AS GruposAcesso,
                       et.IdEmpresa,
                       et.Nome,
                       dt.IdDepartamento,
                       dt.Nome,
                       ct.IdCargo,
                       ct.Nome,
                       ecnt.IdEmpresaCargoNivel,
                       ecnt.Nome,
                       l.Nome,
                       @StatusStart, -- caso tenha sido mudado status entao pego a data de inicio 
                       @StatusEnd,
                       u.IdIdioma,
                       'Edição', -- acao
                       @Origin, -- origem
                       NULL, -- id origem
                       GETDATE(),
                       @PositionHasChanged, -- mudou posicao
                       @LeadHasChanged, -- mudou lider
                       @StatusHasChanged, -- mudou status
                       0, -- novo cadastro
                       1, -- eh ultimo
                       u.Documento,
                       u.DocumentoTipo,
                       l.Documento,
                       l.DocumentoTipo,
                       ISNULL((SELECT Nome FROM Usuario (NOLOCK) WHERE IdPessoa = @IdUsuarioLogado),'')
                    FROM [Usuario] u (NOLOCK)
                    LEFT JOIN [Posicao] p (NOLOCK)
	                    ON u.IdPosicao = p.Id
                    LEFT JOIN [EmpresaTraducao] et (NOLOCK)
	                    ON p.IdEmpresa = et.IdEmpresa
		                    AND et.IdIdioma = u.IdIdioma
                    LEFT JOIN [CargoTraducao] ct (NOLOCK)
	                    ON p.IdCargo = ct.IdCargo
		                    AND ct.IdIdioma = u.IdIdioma
                    LEFT JOIN [Cargo] c (NOLOCK)
	                    ON ct.IdCargo = c.Id
                    LEFT JOIN [EmpresaCargoNivelTraducao] ecnt (NOLOCK)
	                    ON c.IdEmpresaCargoNivel = ecnt.IdEmpresaCargoNivel
		                    AND ecnt.IdIdioma = u.IdIdioma
                    LEFT JOIN [DepartamentoTraducao] dt (NOLOCK)
	                    ON p.IdDepartamento = dt.IdDepartamento
		                    AND dt.IdIdioma = u.IdIdioma
                    LEFT JOIN PosicaoUsuarioHistorico puh (NOLOCK)
	                    ON p.id = puh.IdPosicao
		                    AND puh.IdUsuario = u.IdPessoa
		                    AND puh.DataTermino IS NULL
                    LEFT JOIN [HistoricoLider] hl (NOLOCK)
	                    ON puh.Id = hl.IdPosicaoUsuarioHistorico
		                    AND hl.Fim IS NULL
                    LEFT JOIN [Usuario] l (NOLOCK)
	                    ON hl.IdUsuario = l.IdPessoa
                    WHERE u.IdPessoa = @IdUsuario    
                ", new
                {
                    PositionHasChanged = evento.PosicaoAlterada,
                    LeadHasChanged = evento.LiderAlterado,
                    StatusHasChanged = evento.StatusAlterado,
                    StatusStart = evento.StatusAlterado ? evento.InicioStatus : (DateTime?)null,
                    StatusEnd = evento.StatusAlterado ? DateTime.Now : (DateTime?)null,
                    IdUsuario = idUsuario,
                    IdUsuarioLogado = evento.IdUsuarioLogado,
                    Origin = evento.Origem
                });
            },
            ex =>
            {
                // The error log includes the user id and the whole event as JSON, so a failed
                // history insert can be replayed or inspected.
                _log.Error($"Algo deu errado na criacao do historico do usuário: {idUsuario} com o evento: {JsonConvert.SerializeObject(evento)}");
            });
        }

        /// <summary>
        /// Runs inside the caller's transaction; the caller commits it.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(UsuarioAlteradoEvento message, ITransactionWrapper transaction)
        {
            try
            {
                // The script is built from the whole message, not from a single user id, so one
                // execution covers every user in the event.
                var script = Calendario.ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message);
                _dbContext.Execute(script, transaction: transaction);
            } catch(Exception) { throw; }
        }

        /// <summary>
        /// Copies the current leader's name into the Gestor column of the user's open position
        /// history rows.
        /// </summary>
        private void AtualizarNomeLider(int idUsuario)
        {
            try
            {
                // Only rows with no DataTermino, joined to a leader entry with no Fim, are
                // updated; when no open leader entry exists, nothing changes.
                _dbContext.Execute(@"update PUH set PUH.Gestor = UL.Nome from PosicaoUsuarioHistorico PUH (NOLOCK)
                                JOIN HistoricoLider HL (NOLOCK) on Hl.IdPosicaoUsuarioHistorico = PUH.Id
                                JOIN Usuario UL (NOLOCK) on UL.IdPessoa = HL.IdUsuario
                                where PUH.DataTermino is null and HL.Fim is null and PUH.IdUsuario = @IdUsuario", new { IdUsuario = idUsuario });
            }   
            catch (Exception e)
            {
                // Rethrows so a failure stops the rest of Process for this message.
                throw e;
            }
        }
    }
}
