-- Tables for the SQL Server stand-in (stubs/SqlServer), written in T-SQL; the stand-in creates them in SQLite.
-- Agenda, CalendarioGeralConsolidado, CalendarioIndividualConsolidado: the calendar handlers (src/Handlers/Calendario)
-- delete calendar rows by these columns.
CREATE TABLE Agenda (
    Id INT NULL,
    IdTurmaPresencial INT NULL
);

-- Aluno: the user import creates a student row for each role without one (Queries.SqlCriarAluno).
CREATE TABLE Aluno (
    IdPapel INT NULL,
    IdUsuario INT NULL
);

-- AtributoAfetado: ConsumidorAuditoria writes it with SqlBulkCopy, which maps the columns by ordinal: keep this order.
CREATE TABLE AtributoAfetado (
    IdRegistro INT NOT NULL,
    IdUsuarioLogado INT NOT NULL,
    NomeDoAtributo NVARCHAR(200) NOT NULL,
    Valor NVARCHAR(MAX) NULL,
    Funcionalidade NVARCHAR(200) NOT NULL,
    OperacaoTipo NVARCHAR(50) NOT NULL,
    DataCadastro DATETIME NOT NULL,
    MesAno NVARCHAR(10) NOT NULL
);

CREATE TABLE CalendarioGeralConsolidado (
    IdCurso INT NULL,
    IdTurma INT NULL,
    IdAgenda INT NULL,
    IdAula INT NULL,
    Tipo NVARCHAR(50) NULL
);

CREATE TABLE CalendarioIndividualConsolidado (
    IdUsuario INT NULL,
    TipoConteudo NVARCHAR(100) NULL,
    Identificador1 INT NULL,
    Identificador2 INT NULL,
    Identificador3 INT NULL,
    Identificador4 INT NULL
);

-- Cargo, Departamento, Empresa, EmpresaCargoNivel, EmpresaUnidade and their Traducao tables: the audience rules look
-- them up by translated name within a company; ConsumidorTermoVocabularioCriado inserts them with output INSERTED.Id;
-- the user jobs read their names.
CREATE TABLE Cargo (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdentificadorCliente VARCHAR(100) NULL,
    IdEmpresa INT NULL,
    IdEmpresaCargoNivel INT NULL
);

CREATE TABLE CargoTraducao (
    IdCargo INT NULL,
    IdIdioma INT NULL,
    Nome NVARCHAR(200) NULL
);

-- Configuracao: Utilitario.ConfiguraUrlWebAPI inserts without a column list ('Webapi','UrlWebApi',@Url,'Url da WebAPI.').
CREATE TABLE Configuracao (
    Grupo NVARCHAR(100) NULL,
    Chave NVARCHAR(200) NULL,
    Valor NVARCHAR(MAX) NULL,
    Descricao NVARCHAR(500) NULL
);

-- ConfiguracoesProduto: the user import reads the visibility flags and the portal's UrlBase.
CREATE TABLE ConfiguracoesProduto (
    PermitirManterVisibilidadeEmConteudosEmAndamento BIT NULL,
    PermitirManterVisibilidadeNaImportacaoEIntegracao BIT NULL,
    UrlBase NVARCHAR(500) NULL
);

-- ConteudoAluno: a learner's record of a content; ConsumidorConteudoNovaVersao archives and resets it.
CREATE TABLE ConteudoAluno (
    Id INT NOT NULL,
    TempoDecorridoMinutos INT NULL,
    PorcentagemDeConclusao INT NULL,
    DataInicio DATETIME NULL,
    DataFim DATETIME NULL,
    DataUltimoAcesso DATETIME NULL,
    QuantidadeDeAcessos INT NULL,
    Status NVARCHAR(50) NULL,
    Origem NVARCHAR(50) NULL,
    IdConteudo INT NOT NULL,
    DataPrazoConclusao DATETIME NULL,
    Rodada INT NULL,
    DataInscricao DATETIME NULL,
    DataConclusaoPendencias DATETIME NULL,
    MotivoReprovacao NVARCHAR(500) NULL,
    DataExpiracaoCertificado DATETIME NULL,
    DataLiberacaoRenovacaoCertificado DATETIME NULL,
    IdUsuario INT NOT NULL,
    IdUsuarioLogado INT NULL,
    Versao INT NULL
);

-- ConteudoAlunoHistorico: ConsumidorConteudoNovaVersao archives the learners' records here.
CREATE TABLE ConteudoAlunoHistorico (
    TempoDecorridoMinutos INT NULL,
    PorcentagemDeConclusao INT NULL,
    DataInicio DATETIME NULL,
    DataFim DATETIME NULL,
    DataUltimoAcesso DATETIME NULL,
    QuantidadeDeAcessos INT NULL,
    Status NVARCHAR(50) NULL,
    Origem NVARCHAR(50) NULL,
    IdConteudo INT NOT NULL,
    DataPrazoConclusao DATETIME NULL,
    Rodada INT NULL,
    DataInscricao DATETIME NULL,
    DataConclusaoPendencias DATETIME NULL,
    MotivoReprovacao NVARCHAR(500) NULL,
    DataExpiracaoCertificado DATETIME NULL,
    DataLiberacaoRenovacaoCertificado DATETIME NULL,
    IdUsuario INT NOT NULL,
    IdConteudoAluno INT NOT NULL,
    IdUsuarioLogado INT NULL,
    Versao INT NULL
);

-- ConteudoBase: the contents, with their type.
CREATE TABLE ConteudoBase (
    Id INT NOT NULL,
    Tipo NVARCHAR(50) NULL
);

-- Curso: the automatic-enrolment routines read the active courses.
CREATE TABLE Curso (
    Id INT NOT NULL,
    Status NVARCHAR(50) NULL
);

-- CursoAvaliacaoPesquisa: the calendar handlers join it to find a course's survey rows.
CREATE TABLE CursoAvaliacaoPesquisa (
    Id INT NULL,
    IdCurso INT NULL
);

CREATE TABLE Departamento (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdentificadorCliente VARCHAR(100) NULL,
    IdEmpresa INT NULL
);

-- DepartamentoTraducao: the user history reads the name.
CREATE TABLE DepartamentoTraducao (
    IdDepartamento INT NULL,
    IdIdioma INT NULL,
    Nome NVARCHAR(200) NULL
);

-- DominiosValidos: the user import accepts an e-mail whose domain (from the '@' on) is listed here.
CREATE TABLE DominiosValidos (
    dominio NVARCHAR(200) NULL
);

CREATE TABLE Empresa (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdentificadorCliente VARCHAR(100) NULL
);

CREATE TABLE EmpresaCargoNivel (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdentificadorCliente VARCHAR(100) NULL,
    IdEmpresa INT NULL
);

-- EmpresaCargoNivelTraducao: the user history reads the name.
CREATE TABLE EmpresaCargoNivelTraducao (
    IdEmpresaCargoNivel INT NULL,
    IdIdioma INT NULL,
    Nome NVARCHAR(200) NULL
);

CREATE TABLE EmpresaTraducao (
    IdEmpresa INT NULL,
    IdIdioma INT NULL,
    Nome NVARCHAR(200) NULL
);

CREATE TABLE EmpresaUnidade (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdentificadorCliente VARCHAR(100) NULL,
    IdEmpresa INT NULL
);

CREATE TABLE EmpresaUnidadeTraducao (
    IdEmpresaUnidade INT NULL,
    IdIdioma INT NULL,
    Nome NVARCHAR(200) NULL
);

-- GrupoAcessoTraducao: the user history reads the name.
CREATE TABLE GrupoAcessoTraducao (
    IdGrupoAcesso INT NOT NULL,
    IdIdioma INT NOT NULL,
    Nome NVARCHAR(200) NULL
);

-- HistoricoLider: the leaders of a position history.
CREATE TABLE HistoricoLider (
    IdPosicaoUsuarioHistorico INT NOT NULL,
    IdUsuario INT NOT NULL,
    Fim DATETIME NULL
);

-- Idioma: the languages, by Sigla (e.g. pt-BR).
CREATE TABLE Idioma (
    Id INT NULL,
    Sigla NVARCHAR(10) NULL
);

-- ImportacaoUsuario: one user import (a spreadsheet), its settings and its stage (Situacao).
CREATE TABLE ImportacaoUsuario (
    Id INT NOT NULL PRIMARY KEY,
    Tipo NVARCHAR(20) NULL,
    CriadaEm DATETIME NULL,
    CriadaPor NVARCHAR(200) NULL,
    NomeArquivoDados NVARCHAR(260) NULL,
    CanceladaEm DATETIME NULL,
    CanceladaPor NVARCHAR(200) NULL,
    Situacao NVARCHAR(50) NULL,
    FinalizadaEm DATETIME NULL,
    PermiteCamposNulos BIT NULL,
    RazaoCancelamento NVARCHAR(500) NULL,
    RegraSenha NVARCHAR(50) NULL,
    SenhaTemporaria NVARCHAR(200) NULL,
    DeveTrocarSenha BIT NULL,
    NomeArquivoLog NVARCHAR(260) NULL
);

-- ImportacaoUsuarioDados: the staged rows of a user import.
CREATE TABLE ImportacaoUsuarioDados (
    IdImportacao INT NULL,
    Empresa NVARCHAR(200) NULL,
    NomeCompleto NVARCHAR(200) NULL,
    NomeCivilCompleto NVARCHAR(200) NULL,
    Login NVARCHAR(200) NULL,
    DataNascimento DATETIME NULL,
    Sexo NVARCHAR(20) NULL,
    TipoDocumento NVARCHAR(20) NULL,
    Documento NVARCHAR(50) NULL,
    Email NVARCHAR(200) NULL,
    Pais NVARCHAR(100) NULL,
    Idioma NVARCHAR(10) NULL,
    Perfil NVARCHAR(50) NULL,
    Status NVARCHAR(50) NULL,
    Matricula NVARCHAR(50) NULL,
    CodigoClienteEmpresa NVARCHAR(100) NULL,
    Cargo NVARCHAR(200) NULL,
    CodigoClienteCargo NVARCHAR(100) NULL,
    CargoNivel NVARCHAR(200) NULL,
    CodigoClienteCargoNivel NVARCHAR(100) NULL,
    Departamento NVARCHAR(1000) NULL,
    CodigoClienteDepartamento NVARCHAR(1000) NULL,
    Unidade NVARCHAR(200) NULL,
    CodigoClienteUnidade NVARCHAR(100) NULL,
    TipoDocumentoLider NVARCHAR(20) NULL,
    DocumentoLider NVARCHAR(50) NULL,
    DataAdmissao DATETIME NULL,
    DataDemissao DATETIME NULL,
    NumeroLinha INT NULL,
    EhPeriodoDeExperiencia NVARCHAR(20) NULL,
    DataVencimentoExperiencia DATETIME NULL,
    PeriodoDeAcessoConsultorDataInicial DATETIME NULL,
    PeriodoDeAcessoConsultorDataFinal DATETIME NULL,
    CodigoClienteCentroCusto NVARCHAR(100) NULL,
    CentroCusto NVARCHAR(200) NULL,
    Erros NVARCHAR(MAX) NULL
);

-- ImportacaoUsuarioVocabulario: the company, department, job and unit names of the imports, and whether
-- each is mapped (Situacao 'Confirmado') or waiting.
CREATE TABLE ImportacaoUsuarioVocabulario (
    De NVARCHAR(400) NULL,
    Para NVARCHAR(400) NULL,
    Tipo NVARCHAR(50) NULL,
    CodigoCliente VARCHAR(100) NULL,
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Situacao NVARCHAR(50) NULL
);

-- InscricaoAutomaticaConteudo: the audiences whose users a content enrols automatically.
CREATE TABLE InscricaoAutomaticaConteudo (
    IdConteudo INT NULL,
    TipoConteudo NVARCHAR(50) NULL,
    IdPublicoAlvo INT NULL
);

-- Pais: the user import finds a country's ISO code by its translated name.
CREATE TABLE Pais (
    Id INT NOT NULL PRIMARY KEY,
    CodigoIso NVARCHAR(10) NULL
);

-- PaisTraducao: the country names per language.
CREATE TABLE PaisTraducao (
    IdIdioma INT NULL,
    Nome NVARCHAR(200) NULL,
    IdPais INT NULL
);

-- PapelUsuario: the user import creates a role for each user without one (Queries.SqlCriarPapel).
CREATE TABLE PapelUsuario (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdUsuario INT NULL
);

-- Posicao: a user's company, department and role.
CREATE TABLE Posicao (
    Id INT NULL,
    IdEmpresa INT NULL,
    IdDepartamento INT NULL,
    IdCargo INT NULL
);

-- PosicaoUsuarioHistorico: a user's positions over time, with the leader's name.
CREATE TABLE PosicaoUsuarioHistorico (
    Id INT NOT NULL,
    IdPosicao INT NULL,
    IdUsuario INT NULL,
    DataTermino DATETIME NULL,
    Gestor NVARCHAR(200) NULL
);

-- PublicoAlvo: the audiences.
CREATE TABLE PublicoAlvo (
    Id INT NULL,
    Hierarquia NVARCHAR(500) NULL,
    Tipo INT NULL,
    TipoDeConteudo INT NULL,
    ConteudoId INT NULL
);

-- RegraPublicoAlvo and its criteria: the audience rules (ConsumidorRegraPublico*).
CREATE TABLE RegraPublicoAlvo (
    Id INT NULL,
    Perfil NVARCHAR(50) NULL,
    Situacao NVARCHAR(20) NULL,
    ArquivoExcecoes NVARCHAR(260) NULL,
    ArquivoConfiguracao NVARCHAR(260) NULL,
    ArquivoLogExcecoes NVARCHAR(260) NULL,
    ArquivoLogConfiguracao NVARCHAR(260) NULL
);

CREATE TABLE RegraPublicoAlvoCargo (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdRegra INT NULL,
    IdCargo INT NULL
);

CREATE TABLE RegraPublicoAlvoCargoNivel (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdRegra INT NULL,
    IdEmpresaCargoNivel INT NULL
);

CREATE TABLE RegraPublicoAlvoDepartamento (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdRegra INT NULL,
    IdDepartamento INT NULL
);

CREATE TABLE RegraPublicoAlvoEmpresa (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdRegra INT NULL,
    IdEmpresa INT NULL
);

CREATE TABLE RegraPublicoAlvoPublicos (
    IdRegra INT NULL,
    IdPublicoAlvo INT NULL
);

CREATE TABLE RegraPublicoAlvoUnidade (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdRegra INT NULL,
    IdEmpresaUnidade INT NULL
);

CREATE TABLE RegraPublicoAlvoUsuarioExcecao (
    IdRegra INT NULL,
    IdUsuario INT NULL
);

-- RotinasParametrosDeExecucaoOperacao: the queued automatic-enrolment routines.
CREATE TABLE RotinasParametrosDeExecucaoOperacao (
    Id INT IDENTITY(1,1) NOT NULL,
    TipoDeOperacao INT NOT NULL,
    TipoDeConteudo INT NULL,
    IdDoConteudo INT NULL,
    Observacao NVARCHAR(500) NULL,
    Estado NVARCHAR(50) NULL,
    Url NVARCHAR(500) NULL,
    NumeroDeTentativas INT NULL,
    LimiteDeTentativas INT NULL,
    MensagemDeExecucao NVARCHAR(MAX) NULL,
    DataCriacao DATETIME NULL,
    DataUltimaAtualizacao DATETIME NULL
);

-- TentativaReconhecimentoFacial: ConsumidorReconhecimentoFacialTentativa records each attempt.
CREATE TABLE TentativaReconhecimentoFacial (
    IdCurso INT NOT NULL,
    Sucesso BIT NOT NULL,
    Mensagem NVARCHAR(MAX) NULL,
    StatusCode INT NOT NULL
);

-- Trilha: the trails.
CREATE TABLE Trilha (
    Id INT NULL,
    Tipo NVARCHAR(50) NULL,
    Status NVARCHAR(50) NULL,
    Visibilidade NVARCHAR(50) NULL
);

-- TrilhaEmpresa: a trail in a company.
CREATE TABLE TrilhaEmpresa (
    Id INT NULL,
    IdTrilha INT NULL
);

-- TrilhaEmpresaIndicadoPara: the audiences a trail in a company is meant for.
CREATE TABLE TrilhaEmpresaIndicadoPara (
    IdTrilhaEmpresa INT NULL,
    IdPublicoAlvo INT NULL
);

-- TrilhaIndiv: a user's individual copy of a trail.
CREATE TABLE TrilhaIndiv (
    Id INT NOT NULL,
    IdTrilha INT NOT NULL,
    IdUsuario INT NOT NULL
);

-- TrilhaIndivItem: the contents of an individual trail.
CREATE TABLE TrilhaIndivItem (
    IdTrilhaIndiv INT NOT NULL,
    IdConteudo INT NOT NULL,
    TipoConteudoTrilha NVARCHAR(50) NULL
);

-- Usuario: the users (IdPessoa is the user's id).
CREATE TABLE Usuario (
    IdPessoa INT NULL,
    Perfil NVARCHAR(50) NULL,
    IdEmpresaUnidade INT NULL,
    IdPosicao INT NULL,
    Matricula NVARCHAR(50) NULL,
    Documento NVARCHAR(50) NULL,
    Login NVARCHAR(200) NULL,
    Email NVARCHAR(200) NULL,
    DocumentoTipo NVARCHAR(20) NULL,
    Status NVARCHAR(50) NULL,
    Senha NVARCHAR(200) NULL,
    Nome NVARCHAR(200) NULL,
    DataNascimento DATETIME NULL,
    DataAdmissao DATETIME NULL,
    DataDemissao DATETIME NULL,
    DataCadastro DATETIME NULL,
    IdIdioma INT NULL
);

-- UsuarioGruposDeAcesso: the access groups of a user.
CREATE TABLE UsuarioGruposDeAcesso (
    IdUsuario INT NOT NULL,
    IdGrupoAcesso INT NOT NULL
);

-- UsuarioHistorico: the user jobs write one row per user on each creation or change.
CREATE TABLE UsuarioHistorico (
    IdUsuario INT NOT NULL,
    Nome NVARCHAR(200) NULL,
    Login NVARCHAR(100) NULL,
    DataNascimento DATETIME NULL,
    Email NVARCHAR(200) NULL,
    DataAdmissao DATETIME NULL,
    DataDemissao DATETIME NULL,
    DataCadastro DATETIME NULL,
    Perfil NVARCHAR(50) NULL,
    Status NVARCHAR(50) NULL,
    Matricula NVARCHAR(50) NULL,
    GruposAcesso NVARCHAR(MAX) NULL,
    IdEmpresa INT NULL,
    NomeEmpresa NVARCHAR(200) NULL,
    IdDepartamento INT NULL,
    NomeDepartamento NVARCHAR(200) NULL,
    IdCargo INT NULL,
    NomeCargo NVARCHAR(200) NULL,
    IdNivelCargo INT NULL,
    NomeNivelCargo NVARCHAR(200) NULL,
    NomeLider NVARCHAR(200) NULL,
    InicioStatus DATETIME NULL,
    TerminoStatus DATETIME NULL,
    IdIdioma INT NULL,
    Acao NVARCHAR(50) NULL,
    Origem NVARCHAR(100) NULL,
    IdOrigem INT NULL,
    DataExecucao DATETIME NULL,
    MudouPosicao BIT NULL,
    MudouLider BIT NULL,
    MudouStatus BIT NULL,
    NovoCadastro BIT NULL,
    EhUltimo BIT NULL,
    Documento NVARCHAR(50) NULL,
    TipoDocumento NVARCHAR(20) NULL,
    DocumentoLider NVARCHAR(50) NULL,
    TipoDocumentoLider NVARCHAR(20) NULL,
    Responsavel NVARCHAR(200) NULL
);

-- UsuarioPublicoAlvo: audience memberships, closed by DataFinal.
CREATE TABLE UsuarioPublicoAlvo (
    IdPublicoAlvo INT NULL,
    IdUsuario INT NULL,
    DataFinal DATETIME NULL,
    Id INT IDENTITY(1,1) PRIMARY KEY,
    DataInicial DATETIME NULL
);

-- UsuariosTrilha: the users enrolled in a trail.
CREATE TABLE UsuariosTrilha (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Ativo BIT NULL,
    InscritoEm DATETIME NULL,
    IdUsuario INT NULL,
    IdTrilha INT NULL,
    Status NVARCHAR(50) NULL,
    Progresso INT NULL,
    VinculadoAutomaticamente BIT NULL,
    EhHistorico BIT NULL
);

-- Versions: ModulosDAO reads SELECT Module FROM Versions GROUP BY Module.
CREATE TABLE Versions (
    Module NVARCHAR(50) NULL
);
