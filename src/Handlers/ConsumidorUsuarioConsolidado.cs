/*
 * Handles the consolidated-user event, which carries a list of user ids, by running a chain of
 * database procedures and then writing history rows for those users. The module names in
 * ModulosDAO.Modulos gate two groups of steps: "pdi" runs one hierarchy procedure, and "lms" runs
 * an inactivation procedure, a position update for the whole id list and an LMS hierarchy
 * procedure. After that, a per-user procedure runs for each id whatever the modules are.
 * SaveUserHistory then inserts the history rows for the whole list in one statement. None of these
 * calls passes a transaction argument.
 */
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using log4net;
using System;
using System.Linq;
using System.Configuration;
using System.Data.SqlClient;
using Dapper;
using Newtonsoft.Json;
using System.Data;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    /// <summary>
    /// Uses the _dbContext that the constructor hands to HandleMessageBase. Process is the override
    /// that receives the event.
    /// </summary>
    public class ConsumidorUsuarioConsolidado : HandleMessageBase<UsuarioConsolidadoEvento>
    {
        #region [ Constantes ]
        
        private const string SqlAtualizarStatusUsuariosTrilha = "EXEC PROC_AtualizarUsuariosTrilha NULL, @IdUsuario";

        #endregion

        #region [ Atributos ]

        /// <summary>
        /// The logger is named after the declaring type found by reflection, which here resolves to
        /// this class.
        /// </summary>
        ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region [ Construtor ]

        /// <summary>
        /// The context goes to the base class, and every query in this class runs through it as
        /// _dbContext.
        /// </summary>
        public ConsumidorUsuarioConsolidado(IDbContext dbContext)
            : base(dbContext)
        { }

        #endregion

        #region [ Métodos ]

        /// <summary>
        /// The steps run in a fixed order: the PDI hierarchy, the LMS group, the per-user procedure
        /// and then history. If an Execute throws, nothing here catches it, so the later steps do
        /// not run. Errors in the history insert go to the Watcher error callback instead.
        /// </summary>
        protected override void Process(UsuarioConsolidadoEvento message)
        {
            // These comma-joined ids feed the LMS position update and the history insert. For
            // example, ids 12, 40 and 7 give "12,40,7", and an empty list gives an empty string.
            var idsUsuarios = string.Join(",", message.IdsUsuarios);

            // Needs an exact match on the module name. The PDI procedure runs once for the whole
            // event with no parameters, not once per user.
            if (ModulosDAO.Modulos.Any(x => x == "pdi"))
                this._dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaPDI);

            // These three procedures run only when an "lms" entry is present, and always in this
            // order.
            if (ModulosDAO.Modulos.Any(x => x == "lms"))
            {
                // No parameter object is passed, so nothing from the event reaches this procedure.
                _dbContext.Execute(Queries.ExecutarProcedureInativarCargos);
                // Sends the whole comma-joined list in one call under the parameter name
                // IdsUsuario, rather than making one call per user.
                this._dbContext.Execute(Queries.ExecutarProcedureAtualizarDadosDaPosicaoConsolidado, new { IdsUsuario = idsUsuarios });
                // Takes no parameters and runs after the position update above.
                this._dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaLMS);
            }

            // Runs for each user even when neither module is enabled. The explicit int in the
            // foreach converts each element, so every element must convert to int.
            foreach (int idUsuario in message.IdsUsuarios)
            {
                // Only the user id is set. The content-translation id and the online-course id are
                // both passed as null.
                this._dbContext.Execute(Queries.ExecutarProcedureRelCurOnUsuNaoInscrPend, new { IdUsuario = idUsuario, IdConteudoTraducaoIdioma = default(int?), IdCursoOnline = default(int?) });
            }

            // History is written last, after all procedures, and Process discards the int it
            // returns.
            SaveUserHistory(message, idsUsuarios);
        }

        /// <summary>
        /// Builds the history for every id in the comma list with a single INSERT ... SELECT and
        /// returns whatever Watcher.Run returns. The Debug line is logged before the insert starts.
        /// </summary>
        private int SaveUserHistory(UsuarioConsolidadoEvento evento, string idsUsuarios)
        {
            _log.Debug("Iniciado processamento do historico do usuario.");

            // Company, department, position and level names are taken from the translation for the
            // user's own IdIdioma. IdEmpresa, IdDepartamento and IdCargo also come from those
            // translation tables, not from Posicao, so a missing translation leaves both the id
            // and the name NULL. GruposAcesso concatenates group names with FOR XML PATH(''), each
            // name followed by ', ', so groups A and B give 'A, B, '. InicioStatus uses the app
            // server's DateTime.Now, while DataExecucao uses the database's GETDATE(). Responsavel
            // is NULL when no Usuario matches IdUsuarioLogado.
            return Watcher.Run(() =>
            {
                // The final true argument and the IdUsuario parameter come with the call. Only
                // IdsUsuarios, through Split, decides which rows are inserted. The leader joins take
                // only the user's open PosicaoUsuarioHistorico row and its open leader, so each user
                // yields one row.
                return this._dbContext.Execute(@"INSERT INTO UsuarioHistorico(IdUsuario,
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
	                                                               (SELECT TOP(1) (SELECT gat.Nome + ', ' 
                                                                      FROM GrupoAcessoTraducao gat (NOLOCK) 
		                                                              JOIN UsuarioGruposDeAcesso uga (NOLOCK) 
			                                                            ON gat.IdGrupoAcesso = uga.IdGrupoAcesso
			                                                           AND uga.IdUsuario = u.IdPessoa
			                                                           AND gat.IdIdioma = u.IdIdioma FOR XML PATH(''))) AS GruposAcesso,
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
                                                                   (SELECT Nome FROM Usuario (NOLOCK)  WHERE IdPessoa = @IdUsuarioLogado)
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
                                                             WHERE u.IdPessoa in (SELECT Item FROM Split(@IdsUsuarios, ','))",
                                                            new
                                                            {
                                                                PositionHasChanged = false,
                                                                LeadHasChanged = false,
                                                                StatusHasChanged = false,
                                                                StatusStart = DateTime.Now,
                                                                StatusEnd = (DateTime?)null,
                                                                IdUsuario = evento.IdsUsuarios.FirstOrDefault(),
                                                                IdsUsuarios = idsUsuarios,
                                                                Origin = evento.Origem,
                                                                IdUsuarioLogado = evento.IdUsuarioLogado
                                                            }, true);
            }, (ex) =>
            {
                // Logs only the first id (0 for an empty list) plus the whole event as JSON, so the
                // batch can be traced from the log.
                _log.Error(string.Format("Algo deu errado na criacao do historico do usuário: {0} com o evento: {1}", evento.IdsUsuarios.FirstOrDefault(), JsonConvert.SerializeObject(evento)));
            }, false);
        }

        /// <summary>
        /// Executes the calendar script built from a user-created event, inside the transaction it
        /// is given. The method never commits, so commit and rollback stay with the caller.
        /// </summary>
        private void AtualizarCalendarioDosUsuarios(UsuarioCriadoEvento message, ITransactionWrapper transaction)
        {
            try
            {
                _dbContext.Execute(ScriptParaAtualizacaoDoCalendarioDosUsuarios.MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(message), transaction: transaction, shouldConvertCommandTypeToStoredProcedure: true);
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Runs PROC_SelecionarPublicoAlvoDosUsuarios for the comma-joined ids on its own
        /// SqlConnection, so the call is not part of any transaction held by _dbContext.
        /// </summary>
        private void RodarAlgoritimoDeSelecao(string idsUsuarios)
        {
            bool podeManterVisibilidade = false;
            // Passes an empty parameter object, so the query depends on nothing from the event.
            var flagManterVisibilidade = this._dbContext.Query<int>(Queries.ObterFlagSePodeManterVisibilidadeEmImportacaoEmMassaEIntegracao, new { });
            // The flag is true only when at least one row comes back and the first value is 1. No
            // rows, a 0 or a 2 all give false.
            podeManterVisibilidade = flagManterVisibilidade.Any() && flagManterVisibilidade.First() == 1 ? true : false;

            // ConfigurationManager returns null for a missing name, so a missing "default" entry
            // throws a NullReferenceException at .ConnectionString.
            var connectionString = ConfigurationManager.ConnectionStrings["default"].ConnectionString;
            // The using disposes the connection after the call. Dapper's Execute opens a closed
            // connection itself and closes it again afterwards.
            using (var cnn = new SqlConnection(connectionString))
            {
                // commandTimeout is in seconds, so 21600 allows 6 hours. The autosegmenter, trail
                // and course ids are null. The removal flag is 1 when podeManterVisibilidade is
                // true and 0 otherwise.
                cnn.Execute("PROC_SelecionarPublicoAlvoDosUsuarios",
                    new
                    {
                        IdAutoSegmentador = default(int?),
                        IdTrilha = default(int?),
                        IdCursoPresencial = default(int?),
                        IdsUsuarios = idsUsuarios,
                        PodeRemoverQuemNaoDeuMatchMaisNaoEhGestor = podeManterVisibilidade ? 1 : 0
                    }, commandTimeout: 21600, 
                    commandType: CommandType.StoredProcedure);
            }
        }

        #endregion
    }
}
