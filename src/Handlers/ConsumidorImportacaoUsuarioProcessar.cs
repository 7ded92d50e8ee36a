/*
 * Holds the settings, logger, encryption service and SQL text used by a message handler for
 * ImportacaoUsuarioProcessar messages. The handler is built from a database context, which goes to
 * HandleMessageBase, and an ICriptografia instance, which it keeps. Directory, template and flag
 * values are read from the application's AppSettings once for each instance, because field
 * initializers run whenever an object is created. The queries take Dapper-style parameters and
 * read with NOLOCK, so they can see rows that other transactions have not yet committed.
 */
using br.ixvanor.produto.core.infra;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System;
using System.Net.Mail;
using System.Reflection;
using System.Configuration;
using Dapper;
using OfficeOpenXml;
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.mensagens.consumidor.Models;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioProcessar : HandleMessageBase<ImportacaoUsuarioProcessar>
    {
        /// <summary>
        /// GetCurrentMethod inside a field initializer returns the constructor, so DeclaringType is
        /// this class and the logger is named after it.
        /// </summary>
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger
                    (
                        System.Reflection.MethodBase.GetCurrentMethod().DeclaringType
                    );
        private readonly string BASEADDRESS = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// AppSettings returns null when a key is absent, and this field and the next three have no
        /// fallback value, so a missing key leaves them null.
        /// </summary>
        private readonly string DIRECTORY = ConfigurationManager.AppSettings["DiretorioUploadPlanilhaImportacaoUsuario"];
        private readonly string TEMPLATE_INCONSISTENCY_ERROR_LOG = ConfigurationManager.AppSettings["TemplateLogInconsistenciaErro"];
        private readonly string TEMPLATE_INCONSISTENCY_LOG = ConfigurationManager.AppSettings["TemplateLogInconsistencia"];
        private readonly string LOG_DIRECTORY = ConfigurationManager.AppSettings["DiretorioLogsImportacaoUsuario"];
        /// <summary>
        /// Unlike the settings above, this one falls back to the text "false". It stays a string,
        /// so any check on it compares text rather than reading a bool.
        /// </summary>
        private readonly string ATUALIZAPERFIL = ConfigurationManager.AppSettings["AtualizarPerfil"] ?? "false";
        private readonly ICriptografia _criptografia;
        /// <summary>
        /// This field is not readonly and is not assigned here, so it is null until something sets
        /// it. It can also be replaced later on the same instance.
        /// </summary>
        private ResultadosDaIntegracao _resultadosDaIntegracao;
        /// <summary>
        /// Without an ORDER BY, which row comes back is not fixed when the table holds more than
        /// one row.
        /// </summary>
        private const string SqlListarConfiguracoesProduto = "SELECT TOP 1 * FROM ConfiguracoesProduto";

        private const string SqlListarUsuariosNaoImportados = @"SELECT Erros,
                                                                       NumeroLinha
                                                                  FROM ImportacaoUsuarioDados WITH(NOLOCK)
                                                                 WHERE Erros IS NOT NULL
                                                                   AND IdImportacao = @id";

        private const string SqlListarImportacaoUsuarioDados = @"SELECT Cargo
                                                                   ,CodigoClienteCargo
                                                                   ,Departamento
                                                                   ,CodigoClienteDepartamento
                                                                   ,Empresa
                                                                   ,CodigoClienteEmpresa
                                                                   ,Unidade
                                                                   ,CodigoClienteUnidade
                                                                   ,DataAdmissao
                                                                   ,DataDemissao
                                                                   ,DataNascimento
                                                                   ,TipoDocumento
                                                                   ,Documento
                                                                   ,Email
                                                                   ,Login
                                                                   ,Status
                                                                   ,Idioma
                                                                   ,Matricula
                                                                   ,CargoNivel
                                                                   ,CodigoClienteCargoNivel
                                                                   ,NomeCompleto
                                                                   ,NomeCivilCompleto
                                                                   ,Pais
                                                                   ,Sexo
                                                                   ,TipoDocumentoLider
                                                                   ,DocumentoLider
                                                                   ,Perfil
                                                                   ,PeriodoDeAcessoConsultorDataInicial
                                                                   ,PeriodoDeAcessoConsultorDataFinal
                                                                   ,CodigoClienteCentroCusto
                                                                   ,CentroCusto
                                                                   ,Erros
                                                                   ,NumeroLinha
                                                              FROM ImportacaoUsuarioDados WITH(NOLOCK)
                                                             WHERE IdImportacao = @id";


        private const string SqlSelecionarImportacao = @"SELECT Id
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
                                                         FROM ImportacaoUsuario WITH(NOLOCK)
                                                        WHERE Id = @Id";

        /// <summary>
        /// Matches on the translated country name, so a name shared by several translations or
        /// countries can return more than one CodigoIso row, and an unknown name returns none.
        /// </summary>
        private const string SqlObterCodigoIsoDoPais = @"SELECT CodigoIso FROM Pais P (NOLOCK)
                                                        JOIN PaisTraducao PT (NOLOCK) ON PT.IdPais = P.Id
                                                        WHERE PT.Nome = @nome";

        /// <summary>
        /// The base class receives dbContext. The encryption service is stored without a null
        /// check, so a null argument is only noticed when the service is first used.
        /// </summary>
        public ConsumidorImportacaoUsuarioProcessar(IDbContext dbContext, ICriptografia criptografia) : base(dbContext)
        {
            _criptografia = criptografia;
        }
    }
}
