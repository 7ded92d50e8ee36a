-- Tables for the SQL Server stand-in (stubs/SqlServer), written in T-SQL; the stand-in creates them in SQLite.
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

-- Cargo: the user history reads the level of the role.
CREATE TABLE Cargo (
    Id INT NOT NULL,
    IdEmpresaCargoNivel INT NULL
);

-- CargoTraducao: the user history reads the role name.
CREATE TABLE CargoTraducao (
    IdCargo INT NOT NULL,
    IdIdioma INT NOT NULL,
    Nome NVARCHAR(200) NULL
);

-- Configuracao: Utilitario.ConfiguraUrlWebAPI inserts without a column list ('Webapi','UrlWebApi',@Url,'Url da WebAPI.').
CREATE TABLE Configuracao (
    Grupo NVARCHAR(100) NULL,
    Chave NVARCHAR(200) NOT NULL,
    Valor NVARCHAR(MAX) NULL,
    Descricao NVARCHAR(500) NULL
);

-- ConfiguracoesProduto: the automatic-enrolment routines read the base URL.
CREATE TABLE ConfiguracoesProduto (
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

-- DepartamentoTraducao: the user history reads the name.
CREATE TABLE DepartamentoTraducao (
    IdDepartamento INT NOT NULL,
    IdIdioma INT NOT NULL,
    Nome NVARCHAR(200) NULL
);

-- EmpresaCargoNivelTraducao: the user history reads the name.
CREATE TABLE EmpresaCargoNivelTraducao (
    IdEmpresaCargoNivel INT NOT NULL,
    IdIdioma INT NOT NULL,
    Nome NVARCHAR(200) NULL
);

-- EmpresaTraducao: the user history reads the name.
CREATE TABLE EmpresaTraducao (
    IdEmpresa INT NOT NULL,
    IdIdioma INT NOT NULL,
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

-- InscricaoAutomaticaConteudo: the audiences enrolled automatically in a content.
CREATE TABLE InscricaoAutomaticaConteudo (
    IdConteudo INT NOT NULL,
    TipoConteudo NVARCHAR(50) NOT NULL,
    IdPublicoAlvo INT NOT NULL
);

-- Posicao: a user's position.
CREATE TABLE Posicao (
    Id INT NOT NULL,
    IdEmpresa INT NULL,
    IdCargo INT NULL,
    IdDepartamento INT NULL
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
    Id INT NOT NULL,
    Hierarquia NVARCHAR(500) NULL,
    Tipo INT NULL,
    TipoDeConteudo INT NULL,
    ConteudoId INT NULL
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
    Id INT NOT NULL,
    Tipo NVARCHAR(50) NULL,
    Status NVARCHAR(50) NULL,
    Visibilidade NVARCHAR(50) NULL
);

-- TrilhaEmpresa: a trail in a company.
CREATE TABLE TrilhaEmpresa (
    Id INT NOT NULL,
    IdTrilha INT NOT NULL
);

-- TrilhaEmpresaIndicadoPara: the audiences a trail in a company is meant for.
CREATE TABLE TrilhaEmpresaIndicadoPara (
    IdTrilhaEmpresa INT NOT NULL,
    IdPublicoAlvo INT NOT NULL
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

-- Usuario: the users; the user history reads them.
CREATE TABLE Usuario (
    IdPessoa INT NOT NULL,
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
    IdIdioma INT NULL,
    IdPosicao INT NULL,
    Documento NVARCHAR(50) NULL,
    DocumentoTipo NVARCHAR(20) NULL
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

-- UsuarioPublicoAlvo: the audiences of a user; DataFinal set when the user left it.
CREATE TABLE UsuarioPublicoAlvo (
    IdUsuario INT NOT NULL,
    IdPublicoAlvo INT NOT NULL,
    DataFinal DATETIME NULL
);

-- UsuariosTrilha: the users enrolled in a trail.
CREATE TABLE UsuariosTrilha (
    Id INT IDENTITY(1,1) NOT NULL,
    Ativo BIT NULL,
    InscritoEm DATETIME NULL,
    IdUsuario INT NOT NULL,
    IdTrilha INT NOT NULL,
    Status NVARCHAR(50) NULL,
    Progresso INT NULL,
    VinculadoAutomaticamente BIT NULL,
    EhHistorico BIT NULL
);

-- Versions: ModulosDAO reads SELECT Module FROM Versions GROUP BY Module.
CREATE TABLE Versions (
    Module NVARCHAR(50) NOT NULL
);
