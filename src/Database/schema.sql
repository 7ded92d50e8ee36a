-- Tables for the SQL Server stand-in (stubs/SqlServer), written in T-SQL; the stand-in creates them in SQLite.
-- Aluno: the user import creates a student row for each role without one (Queries.SqlCriarAluno).
CREATE TABLE Aluno (
    IdPapel INT NULL,
    IdUsuario INT NULL
);

-- Configuracao: Utilitario.ConfiguraUrlWebAPI inserts without a column list ('Webapi','UrlWebApi',@Url,'Url da WebAPI.').
CREATE TABLE Configuracao (
    Grupo NVARCHAR(100) NULL,
    Chave NVARCHAR(200) NOT NULL,
    Valor NVARCHAR(MAX) NULL,
    Descricao NVARCHAR(500) NULL
);

-- ConfiguracoesProduto: the user import reads the visibility flags and the portal's UrlBase.
CREATE TABLE ConfiguracoesProduto (
    PermitirManterVisibilidadeEmConteudosEmAndamento BIT NULL,
    PermitirManterVisibilidadeNaImportacaoEIntegracao BIT NULL,
    UrlBase NVARCHAR(500) NULL
);

-- ImportacaoUsuario: an import of users; the processing reads it and records how it ended.
CREATE TABLE ImportacaoUsuario (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CriadaEm DATETIME NULL,
    CriadaPor NVARCHAR(200) NULL,
    NomeArquivoDados NVARCHAR(500) NULL,
    Tipo NVARCHAR(50) NULL,
    CanceladaEm DATETIME NULL,
    CanceladaPor NVARCHAR(200) NULL,
    Situacao NVARCHAR(50) NULL,
    FinalizadaEm DATETIME NULL,
    PermiteCamposNulos BIT NULL,
    RazaoCancelamento NVARCHAR(MAX) NULL,
    RegraSenha NVARCHAR(50) NULL,
    SenhaTemporaria NVARCHAR(200) NULL,
    DeveTrocarSenha BIT NULL,
    NomeArquivoLog NVARCHAR(500) NULL
);

-- ImportacaoUsuarioDados: the staged rows of an import, one per user.
CREATE TABLE ImportacaoUsuarioDados (
    IdImportacao INT NOT NULL,
    NomeCompleto NVARCHAR(300) NULL,
    NomeCivilCompleto NVARCHAR(300) NULL,
    Login NVARCHAR(200) NULL,
    DataNascimento DATETIME NULL,
    Sexo NVARCHAR(50) NULL,
    TipoDocumento NVARCHAR(50) NULL,
    Documento NVARCHAR(100) NULL,
    Email NVARCHAR(300) NULL,
    Pais NVARCHAR(200) NULL,
    Idioma NVARCHAR(20) NULL,
    Perfil NVARCHAR(50) NULL,
    Status NVARCHAR(50) NULL,
    Matricula NVARCHAR(100) NULL,
    Empresa NVARCHAR(300) NULL,
    CodigoClienteEmpresa NVARCHAR(100) NULL,
    Cargo NVARCHAR(300) NULL,
    CodigoClienteCargo NVARCHAR(100) NULL,
    CargoNivel NVARCHAR(300) NULL,
    CodigoClienteCargoNivel NVARCHAR(100) NULL,
    Departamento NVARCHAR(MAX) NULL,
    CodigoClienteDepartamento NVARCHAR(MAX) NULL,
    Unidade NVARCHAR(300) NULL,
    CodigoClienteUnidade NVARCHAR(100) NULL,
    TipoDocumentoLider NVARCHAR(50) NULL,
    DocumentoLider NVARCHAR(100) NULL,
    DataAdmissao DATETIME NULL,
    DataDemissao DATETIME NULL,
    NumeroLinha INT NULL,
    PeriodoDeAcessoConsultorDataInicial DATETIME NULL,
    PeriodoDeAcessoConsultorDataFinal DATETIME NULL,
    CodigoClienteCentroCusto NVARCHAR(100) NULL,
    CentroCusto NVARCHAR(300) NULL,
    Erros NVARCHAR(MAX) NULL
);

-- Pais and PaisTraducao: the user import finds a country's ISO code by its translated name.
CREATE TABLE Pais (
    Id INT NOT NULL PRIMARY KEY,
    CodigoIso NVARCHAR(10) NULL
);

CREATE TABLE PaisTraducao (
    IdPais INT NOT NULL,
    Nome NVARCHAR(200) NULL
);

-- PapelUsuario: the user import creates a role for each user without one (Queries.SqlCriarPapel).
CREATE TABLE PapelUsuario (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdUsuario INT NULL
);

-- Usuario: the user import sets the status and password of the users the Web API registered.
CREATE TABLE Usuario (
    IdPessoa INT NOT NULL PRIMARY KEY,
    Documento NVARCHAR(100) NULL,
    DocumentoTipo NVARCHAR(50) NULL,
    Status NVARCHAR(50) NULL,
    Senha NVARCHAR(200) NULL
);

-- Versions: ModulosDAO reads SELECT Module FROM Versions GROUP BY Module.
CREATE TABLE Versions (
    Module NVARCHAR(50) NOT NULL
);
