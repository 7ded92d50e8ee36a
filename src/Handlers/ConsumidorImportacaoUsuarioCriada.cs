/*
 * Holds the settings, column lists and SQL statements for a message handler that works on a user
 * import. The import's header is read by its Id, each spreadsheet row is written to
 * ImportacaoUsuarioDados under that Id, and the company, department, job and unit names of those
 * rows are checked against a shared vocabulary table. The vocabulary query reads only rows already
 * stored for the same Id, so it returns nothing for an import whose rows have not yet been
 * inserted. Upload, log and template locations come from application settings and are fixed when
 * an instance is built. The database context is handed to the base handler.
 */
using br.ixvanor.produto.core.eventos.Produtos.Core;
using Dapper;
using log4net;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioCriada : HandleMessageBase<ImportacaoUsuarioCriada>
    {
        /// <summary>
        /// The logger is named after the declaring type, found by reflection at run time, so the
        /// name follows the class even if it is moved or renamed. It is an instance field, so each
        /// new handler asks log4net for it again, and log4net returns the same logger for the same
        /// name.
        /// </summary>
        log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The folder the running application was loaded from, taken once per instance.
        /// </summary>
        private readonly string BASEADDRESS = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// AppSettings returns null when a key is missing, so each of these three fields is null in
        /// that case and stays null for the instance's lifetime. The values are read once per
        /// construction, so a change to the configuration is seen only by handlers created
        /// afterwards.
        /// </summary>
        private readonly string DIRECTORY = ConfigurationManager.AppSettings["DiretorioUploadPlanilhaImportacaoUsuario"];
        private readonly string TEMPLATE_INCONSISTENCY_LOG = ConfigurationManager.AppSettings["TemplateLogInconsistencia"];
        private readonly string LOG_DIRECTORY = ConfigurationManager.AppSettings["DiretorioLogsImportacaoUsuario"];



        /// <summary>
        /// The 33 expected spreadsheet headers. Every name matches a parameter of
        /// SqlInserirDadosImportacao. The insert binds by parameter name, not by position, so this
        /// order need not match the insert's column order. For example, NomeCivilCompleto is 29th
        /// here but second in the insert.
        /// </summary>
        private readonly string[] SPREADSHEET_COLUMNS = new[]
        {
            "NomeCompleto", "Login", "DataNascimento", "Sexo", "TipoDocumento", "Documento", "Email", "Pais", "Idioma", "Perfil", "Status", 
            "Matricula", "Empresa", "CodigoClienteEmpresa", "Cargo", "CodigoClienteCargo", "CargoNivel", "CodigoClienteCargoNivel", "Departamento", "CodigoClienteDepartamento",
            "Unidade", "CodigoClienteUnidade", "TipoDocumentoLider", "DocumentoLider", "DataAdmissao", "DataDemissao", "EhPeriodoDeExperiencia", "DataVencimentoExperiencia", "NomeCivilCompleto",
            "PeriodoDeAcessoConsultorDataInicial", "PeriodoDeAcessoConsultorDataFinal", "CentroCusto", "CodigoClienteCentroCusto"
        };

        /// <summary>
        /// Columns that a row must fill when the import does not allow empty fields, and those that
        /// a complete import also needs for its company, job, department and unit.
        /// </summary>
        private static readonly string[] CAMPOS_OBRIGATORIOS = new[]
        {
            "NomeCompleto", "Login", "DataNascimento", "Sexo", "TipoDocumento", "Documento", "Email", "Pais", "Idioma", "Perfil", "Status", "Matricula", "DataAdmissao"
        };
        /// <summary>
        /// The cost-centre pair, the leader document fields, DataDemissao, the experience fields
        /// and the consultant access dates appear in neither required list.
        /// </summary>
        private static readonly string[] CAMPOS_OBRIGATORIOS_COMPLETA = new[]
        {
            "Empresa", "CodigoClienteEmpresa", "Cargo", "CodigoClienteCargo", "CargoNivel", "CodigoClienteCargoNivel", "Departamento", "CodigoClienteDepartamento",
            "Unidade", "CodigoClienteUnidade"
        };

        /// <summary>
        /// Returns at most one row, and none when no import has the given Id. NOLOCK reads without
        /// taking shared locks, so the row can reflect changes that another transaction has not yet
        /// committed. PermiteCamposNulos is the flag that decides whether CAMPOS_OBRIGATORIOS must
        /// be filled. RegraSenha, SenhaTemporaria and DeveTrocarSenha come back with the header.
        /// </summary>
        private const string SqlProcurarImportacao = @"SELECT TOP(1) 
                                                              Id
                                                             ,Tipo
                                                             ,CriadaEm
                                                             ,CriadaPor
                                                             ,NomeArquivoDados
                                                             ,Tipo
                                                             ,CanceladaEm
                                                             ,CanceladaPor
                                                             ,Situacao
                                                             ,FinalizadaEm
                                                             ,PermiteCamposNulos
                                                             ,RazaoCancelamento
                                                             ,RegraSenha
                                                             ,SenhaTemporaria
                                                             ,DeveTrocarSenha
                                                         FROM ImportacaoUsuario (NOLOCK)
                                                        WHERE Id = @Id";

        /// <summary>
        /// Stores one spreadsheet row. An INSERT with a SELECT that has no FROM yields exactly one
        /// row per call. IdImportacao ties the row to the import, and NumeroLinha records its
        /// source line. Documento is normalized for type '1' only: eleven zeros are prefixed and
        /// the rightmost 11 characters are kept. So '123456789' becomes '00123456789', and a value
        /// longer than 11 characters keeps only its last 11. Email is stored as NULL when it is an
        /// empty string. A NULL Email stays NULL, because the comparison with '' is not true and
        /// the ELSE branch returns it unchanged. A value of spaces is kept as given.
        /// </summary>
        private const string SqlInserirDadosImportacao = @"INSERT INTO ImportacaoUsuarioDados(IdImportacao,
                                                                                               NomeCompleto, 
                                                                                               NomeCivilCompleto,
                                                                                               Login, 
                                                                                               DataNascimento, 
                                                                                               Sexo, 
                                                                                               TipoDocumento, 
                                                                                               Documento,
                                                                                               Email,
                                                                                               Pais,
                                                                                               Idioma,
                                                                                               Perfil,
                                                                                               Status,
                                                                                               Matricula,
                                                                                               Empresa,
                                                                                               CodigoClienteEmpresa,
                                                                                               Cargo,
                                                                                               CodigoClienteCargo,
                                                                                               CargoNivel,
                                                                                               CodigoClienteCargoNivel,
                                                                                               Departamento,
                                                                                               CodigoClienteDepartamento,
                                                                                               Unidade,
                                                                                               CodigoClienteUnidade,
                                                                                               TipoDocumentoLider,
                                                                                               DocumentoLider,
                                                                                               DataAdmissao,
                                                                                               DataDemissao,
                                                                                               NumeroLinha,
                                                                                               EhPeriodoDeExperiencia, 
                                                                                               DataVencimentoExperiencia,
                                                                                               PeriodoDeAcessoConsultorDataInicial,
                                                                                               PeriodoDeAcessoConsultorDataFinal,
                                                                                               CodigoClienteCentroCusto,
                                                                                               CentroCusto)
                                                                                        SELECT @IdImportacao,
                                                                                               @NomeCompleto,
                                                                                               @NomeCivilCompleto,
                                                                                               @Login,
                                                                                               @DataNascimento,
                                                                                               @Sexo,
                                                                                               @TipoDocumento,
                                                                                               CASE WHEN @TipoDocumento = '1' 
                                                                                                    THEN RIGHT('00000000000' + @Documento, 11)
                                                                                                    ELSE @Documento END,
                                                                                               CASE WHEN @Email = '' 
                                                                                                    THEN NULL
                                                                                                    ELSE @Email END,
                                                                                               @Pais,
                                                                                               @Idioma,
                                                                                               @Perfil,
                                                                                               @Status,
                                                                                               @Matricula,
                                                                                               @Empresa,
                                                                                               @CodigoClienteEmpresa,
                                                                                               @Cargo,
                                                                                               @CodigoClienteCargo,
                                                                                               @CargoNivel,
                                                                                               @CodigoClienteCargoNivel,
                                                                                               @Departamento,
                                                                                               @CodigoClienteDepartamento,
                                                                                               @Unidade,
                                                                                               @CodigoClienteUnidade,
                                                                                               @TipoDocumentoLider,
                                                                                               @DocumentoLider,
                                                                                               @DataAdmissao,
                                                                                               @DataDemissao,
                                                                                               @NumeroLinha,
                                                                                               @EhPeriodoDeExperiencia,
                                                                                               @DataVencimentoExperiencia,
                                                                                               @PeriodoDeAcessoConsultorDataInicial,
                                                                                               @PeriodoDeAcessoConsultorDataFinal,
                                                                                               @CodigoClienteCentroCusto,
                                                                                               @CentroCusto";


        /// <summary>
        /// Lists the company, department, job and unit names of one import that the vocabulary has
        /// not confirmed. Each branch takes the distinct values from that import's rows.
        /// Department, job and unit names are made unique per company by appending the company in
        /// brackets; for example, department Vendas in company Acme becomes 'Vendas [Acme]'. Each
        /// name is left-joined to the vocabulary on De and a lowercase Tipo. No match gives
        /// Situacao 'Novo' and EhNovo 1. A confirmed match gives 'Confirmado', and any other match
        /// gives 'Pendente' with EhNovo 0. The outer filter then drops 'Confirmado', so only new
        /// and pending names come back. With SQL Server's default null handling, a NULL part makes
        /// the built name NULL, and such a name matches nothing and shows as 'Novo'.
        /// </summary>
        private const string SqlSelecionarVocabulario = @"SELECT DISTINCT 
                                                                 Nome
	                                                            ,Tipo
	                                                            ,Situacao
	                                                            ,EhNovo
                                                            FROM (SELECT iud.Empresa AS Nome
			                                                             ,'Empresa' AS Tipo
			                                                             ,CASE WHEN iuv.Id IS NULL THEN 'Novo'
                                                                               WHEN iuv.Situacao = 'Confirmado' THEN 'Confirmado'
					                                                           ELSE 'Pendente' END AS Situacao
				                                                         ,CASE WHEN iuv.Id IS NULL THEN CAST(1 AS BIT)
					                                                           ELSE CAST(0 AS BIT) END EhNovo
		                                                            FROM (SELECT DISTINCT Empresa 
				                                                            FROM ImportacaoUsuarioDados (NOLOCK)
                                                                            WHERE IdImportacao = @Id) iud
		                                                            LEFT JOIN ImportacaoUsuarioVocabulario iuv (NOLOCK)
			                                                          ON iud.Empresa = iuv.De
		                                                             AND iuv.Tipo = 'empresa'

	                                                                UNION 

		                                                            SELECT iud.Departamento + ' [' + iud.Empresa + ']' AS Nome
			                                                              ,'Departamento' AS Tipo
			                                                              ,CASE WHEN iuv.Id IS NULL THEN 'Novo'
                                                                                WHEN iuv.Situacao = 'Confirmado' THEN 'Confirmado'
					                                                            ELSE 'Pendente' END AS Situacao
				                                                          ,CASE WHEN iuv.Id IS NULL THEN CAST(1 AS BIT)
					                                                            ELSE CAST(0 AS BIT) END EhNovo
		                                                            FROM (SELECT DISTINCT Departamento, Empresa 
				                                                            FROM ImportacaoUsuarioDados (NOLOCK)
                                                                            WHERE IdImportacao = @Id) iud
		                                                            LEFT JOIN ImportacaoUsuarioVocabulario iuv (NOLOCK)
			                                                          ON iud.Departamento + ' [' + iud.Empresa + ']' = iuv.De
		                                                             AND iuv.Tipo = 'departamento'

	                                                                UNION 

		                                                            SELECT iud.Cargo + ' [' + iud.Empresa + ']' AS Nome
			                                                              ,'Cargo' AS Tipo
			                                                              ,CASE WHEN iuv.Id IS NULL THEN 'Novo'
                                                                                WHEN iuv.Situacao = 'Confirmado' THEN 'Confirmado'
					                                                            ELSE 'Pendente' END AS Situacao
				                                                          ,CASE WHEN iuv.Id IS NULL THEN CAST(1 AS BIT)
					                                                            ELSE CAST(0 AS BIT) END EhNovo
		                                                              FROM (SELECT DISTINCT Cargo, Empresa 
				                                                              FROM ImportacaoUsuarioDados (NOLOCK)
                                                                             WHERE IdImportacao = @Id) iud
		                                                            LEFT JOIN ImportacaoUsuarioVocabulario iuv (NOLOCK)
			                                                          ON iud.Cargo + ' [' + iud.Empresa + ']' = iuv.De
		                                                             AND iuv.Tipo = 'cargo'

	                                                                UNION 

		                                                            SELECT iud.Unidade + ' [' + iud.Empresa + ']' AS Nome
			                                                              ,'Unidade' AS Tipo
			                                                              ,CASE WHEN iuv.Id IS NULL THEN 'Novo'
                                                                                WHEN iuv.Situacao = 'Confirmado' THEN 'Confirmado'
					                                                            ELSE 'Pendente' END AS Situacao
				                                                          ,CASE WHEN iuv.Id IS NULL THEN CAST(1 AS BIT)
					                                                            ELSE CAST(0 AS BIT) END EhNovo
		                                                              FROM (SELECT DISTINCT Unidade, Empresa 
				                                                              FROM ImportacaoUsuarioDados (NOLOCK)
                                                                             WHERE IdImportacao = @Id) iud
		                                                              LEFT JOIN ImportacaoUsuarioVocabulario iuv (NOLOCK)
			                                                            ON iud.Unidade + ' [' + iud.Empresa + ']' = iuv.De
		                                                               AND iuv.Tipo = 'unidade') t
                                                                       WHERE T.Situacao <> 'Confirmado'";

        private const string SqlInserirVocabulario = @"INSERT INTO ImportacaoUsuarioVocabulario(De, Tipo, Situacao) VALUES(@de, @tipo, @situacao)";
        private const string SqlAlterarVocabulario = @"UPDATE ImportacaoUsuarioVocabulario SET Situacao = @situacao WHERE Tipo = @tipo AND De = @nome";
        /// <summary>
        /// Removes every unconfirmed vocabulary entry for all imports, because the statement has no
        /// import filter. Afterwards a name that SqlSelecionarVocabulario reported as 'Pendente' is
        /// reported as 'Novo' with EhNovo 1, until it is inserted again.
        /// </summary>
        private const string SqlLimparVocabulario = @"DELETE ImportacaoUsuarioVocabulario WHERE Situacao <> 'confirmado'";

        /// <summary>
        /// C# runs the field initializers above before this call to the base constructor. So the
        /// logger, base folder, settings and column arrays are set up before the base handler
        /// receives the context.
        /// </summary>
        public ConsumidorImportacaoUsuarioCriada(DataAccess.Contracts.IDbContext dbContext) : base(dbContext) { }
    }
}
