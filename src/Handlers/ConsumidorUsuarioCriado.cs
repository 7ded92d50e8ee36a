/*
 * Handles a user-created event that lists user ids. It runs a PDI hierarchy procedure once, then a
 * chain of procedures and one history insert for each user, and finally runs the calendar script
 * inside the context's current transaction and commits it. The LMS steps and the selection,
 * enrolment and visibility steps depend on the module list and on EhIntegracao, while the
 * course-status procedure and the history insert run for every user. Only the calendar call is
 * given the transaction. The per-user calls pass none, so the Commit is tied only to the calendar
 * step.
 */
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.core.eventos;
using System;
using System.Linq;
using log4net;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using Newtonsoft.Json;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    /// <summary>
    /// Consumes the user-created event. For each user it refreshes position, hierarchy, course
    /// status, visibility and automatic enrolments, then records history; the calendar is refreshed
    /// last. Integration events skip most of these steps and keep only course status, history and
    /// the calendar.
    /// </summary>
    public class ConsumidorUsuarioCriado : HandleMessageBase<UsuarioCriadoEvento>
    {
        #region [ Constantes ]

        private const string SqlAtualizarStatusUsuariosTrilha = "EXEC PROC_AtualizarUsuariosTrilha NULL, @IdUsuario";

        #endregion

        #region [ Atributos ]

        /// <summary>
        /// The logger is named after the declaring type found by reflection, which resolves to this
        /// class.
        /// </summary>
        ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
        #region [ Construtor ]

        /// <summary>
        /// Hands the context to the base class, and every query here runs through it as _dbContext.
        /// </summary>
        public ConsumidorUsuarioCriado(IDbContext dbContext)
            : base(dbContext)
        { }

        #endregion

        #region [ Métodos ]

        /// <summary>
        /// Nothing here catches exceptions. If a procedure throws, the remaining users, their
        /// history and the calendar step are skipped. Only failures inside SaveUserHistory reach
        /// its own error callback.
        /// </summary>
        protected override void Process(UsuarioCriadoEvento message)
        {
            // Checked once before the loop and run without parameters, so even with three users it
            // runs only once.
            if (ModulosDAO.Modulos.Any(x => x == "pdi"))
                this._dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaPDI);

            // This is the comma-joined form of the ids; for example, ids 3 and 8 give "3,8".
            string idsUsuarios = string.Join(",", message.IdsDosUsuarios);

            // Each user goes through every step, history included, before the next user starts.
            foreach (var idUsuario in message.IdsDosUsuarios)
            {

                // The module list is checked again for each user.
                if (ModulosDAO.Modulos.Any(x => x == "lms"))
                {
                    if (!message.EhIntegracao)
                    {
                        // IdPosicao is passed as an empty string, not as null.
                        this._dbContext.Execute(Queries.ExecutarProcedureAtualizarDadosDaPosicao, new { IdUsuario = idUsuario, IdPosicao = string.Empty });
                        // This parameterless LMS hierarchy procedure sits inside the loop, so it
                        // runs once per user; with 3 users it runs 3 times.
                        this._dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaLMS);
                        // Only the user id is set. The content-translation id and the
                        // online-course id are passed as null.
                        this._dbContext.Execute(Queries.ExecutarProcedureRelCurOnUsuNaoInscrPend, new { IdUsuario = idUsuario, IdConteudoTraducaoIdioma = default(int?), IdCursoOnline = default(int?) });
                    }
                }

                // Runs for every user, integration or not and whatever the modules, with the
                // course, translation and trail ids all null.
                this._dbContext.Execute(Queries.ExecutarProcedureUsuarioCursoStatusProg, new { IdUsuario = idUsuario, IdCurso = default(int?), IdCursoOnlineTraducaoIdioma = default(int?), IdTrilha = default(int?) });

                // Non-integration events only: selection, automatic enrolment, the optional W3
                // step, the visibility ids and the trail steps run in this order.
                if (!message.EhIntegracao)
                {
                    // SeguirVisibilidade is passed as 0.
                    this._dbContext.Execute(Queries.ExecutarProcedureAlgoritmoSelecaoParaUsuario, new { IdUsuario = idUsuario, SeguirVisibilidade = 0 });

                    this._dbContext.Execute(Queries.ExecutarProcedureGerarUsuariosTrilhaInscricaoAutomatica, new { IdUsuario = idUsuario });

                    // Checked inside the loop, so the W3 lookup repeats for every user id.
                    bool possuiIntegracaoW3 = PossuiIntegracaoW3();

                    if (possuiIntegracaoW3)
                    {
                        this._dbContext.Execute(Queries.ExecutarProcedureAtualizarConteudosUsuarioW3AcervoPDI, new { IdUsuario = idUsuario });
                    }

                    // Each of these three visibility procedures takes only the user id.
                    this._dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsCursosVisiveis, new { IdUsuario = idUsuario });
                    this._dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsConteudosBaseVisiveis, new { IdUsuario = idUsuario });
                    this._dbContext.Execute(Queries.ExecutarProcedureAtualizarIdsTrilhasVisiveis, new { IdUsuario = idUsuario });
                    // InscritoEm comes from the event's CriadoEm, not from the current time.
                    this._dbContext.Execute(Queries.SqlInserirIndividualUsuariosTrilha, new { IdUsuario = idUsuario, InscritoEm = message.CriadoEm });
                    // The trail id is null; only the user id is set.
                    this._dbContext.Execute(Queries.ExecutarProcedureClonarTrilhaIndividual, new { IdTrilha = default(int?), IdUsuario = idUsuario });
                    this._dbContext.Execute(Queries.AtualizarRegistrosDeInscricaoAutomaticaDosConteudosDoUsuario, new { IdUsuario = idUsuario });
                }

                // Written for every user, integration or not, after that user's procedures have
                // run.
                SaveUserHistory(message, idUsuario);
            }

            // GetCurrentTransaction is called without an isolation level. The using disposes the
            // transaction whether or not Commit ran.
            using (var transaction = _dbContext.GetCurrentTransaction())
            {
                AtualizarCalendarioDosUsuarios(message, transaction);
                // Reached only when the calendar script did not throw.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Writes one 'Cadastro' history row for the user, with the leader of the user's open
        /// position history, marked as a new record and the latest one, with every "changed" flag
        /// false. Errors are logged and swallowed (the final false passed to Watcher.Run).
        /// </summary>
        private int SaveUserHistory(UsuarioCriadoEvento evento, int idUsuario)
        {
            _log.Debug("Iniciado processamento do historico do usuario.");

            // Watcher.Run receives the insert, an error callback and false. Its result is returned
            // to Process, which ignores it.
            return Watcher.Run(() =>
            {
                // If no Usuario matches @IdUsuario, nothing is inserted. Translated names use the
                // user's IdIdioma, and a missing translation leaves both the id and the name
                // columns NULL. GruposAcesso follows each group name with ', ', so groups A and B
                // give 'A, B, '. InicioStatus uses the app server clock, while DataExecucao uses
                // the database clock.
                return this._dbContext.Execute($@"INSERT INTO UsuarioHistorico(IdUsuario,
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
                                               'Cadastro', -- acao
                                               @Origin, -- origem
                                               NULL, -- id origem
                                               GETDATE(),
                                               @PositionHasChanged, -- mudou posicao
                                               @LeadHasChanged, -- mudou lider
                                               @StatusHasChanged, -- mudou status
                                               1, -- novo cadastro
                                               1, -- eh ultimo
                                               u.Documento,
                                               u.DocumentoTipo,
                                               l.Documento,
                                               l.DocumentoTipo,
                                               (SELECT Nome FROM Usuario (NOLOCK) WHERE IdPessoa = @IdUsuarioLogado)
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
                                            WHERE u.IdPessoa = @IdUsuario",
                                                new
                                                {
                                                    PositionHasChanged = false,
                                                    LeadHasChanged = false,
                                                    StatusHasChanged = false,
                                                    StatusStart = DateTime.Now,
                                                    StatusEnd = (DateTime?)null,
                                                    IdUsuario = idUsuario,
                                                    Origin = evento.Origem,
                                                    IdUsuarioLogado = evento.IdUsuarioLogado
                                                }, true);
            }, (ex) =>
            {
                // Logs the single user id together with the whole event serialized to JSON.
                _log.Error(string.Format("Algo deu errado na criacao do historico do usuário: {0} com o evento: {1}", idUsuario, JsonConvert.SerializeObject(evento)));
            }, false);
        }

        /// <summary>
        /// Runs the calendar script as text within the caller's transaction.
        /// Exceptions are rethrown unchanged.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(UsuarioCriadoEvento message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction, shouldConvertCommandTypeToStoredProcedure: true);
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace, so Process receives the exception
                // and skips the Commit.
                throw;
            }
        }

        #endregion
    }
}
