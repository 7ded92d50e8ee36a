-- Tables for the SQL Server stand-in (stubs/SqlServer), written in T-SQL; the stand-in creates them in SQLite.
-- Configuracao: Utilitario.ConfiguraUrlWebAPI inserts without a column list ('Webapi','UrlWebApi',@Url,'Url da WebAPI.').
CREATE TABLE Configuracao (
    Grupo NVARCHAR(100) NULL,
    Chave NVARCHAR(200) NOT NULL,
    Valor NVARCHAR(MAX) NULL,
    Descricao NVARCHAR(500) NULL
);

-- DominiosValidos: the user import accepts an e-mail whose domain (from the '@' on) is listed here.
CREATE TABLE DominiosValidos (
    dominio NVARCHAR(200) NOT NULL
);

-- EmpresaTraducao: the user import looks up a company by its name in the row's language.
CREATE TABLE EmpresaTraducao (
    IdEmpresa INT NOT NULL,
    IdIdioma INT NOT NULL,
    Nome NVARCHAR(200) NULL
);

-- Idioma: the languages, by their code (Sigla).
CREATE TABLE Idioma (
    Id INT NOT NULL,
    Sigla NVARCHAR(10) NOT NULL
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
    PermiteCamposNulos BIT NOT NULL,
    RazaoCancelamento NVARCHAR(500) NULL,
    RegraSenha NVARCHAR(50) NULL,
    SenhaTemporaria NVARCHAR(200) NULL,
    DeveTrocarSenha BIT NULL,
    NomeArquivoLog NVARCHAR(260) NULL
);

-- ImportacaoUsuarioDados: the staged rows of a user import, one per valid spreadsheet row.
CREATE TABLE ImportacaoUsuarioDados (
    IdImportacao INT NOT NULL,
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
    Empresa NVARCHAR(200) NULL,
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
    CentroCusto NVARCHAR(200) NULL
);

-- ImportacaoUsuarioVocabulario: the company, department, job and unit names of the imports, and whether
-- each is mapped (Situacao 'Confirmado') or waiting.
CREATE TABLE ImportacaoUsuarioVocabulario (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    De NVARCHAR(1000) NULL,
    Tipo NVARCHAR(50) NULL,
    Situacao NVARCHAR(50) NULL
);

-- PaisTraducao: the country names per language.
CREATE TABLE PaisTraducao (
    IdIdioma INT NOT NULL,
    Nome NVARCHAR(200) NOT NULL
);

-- Posicao: a user's position, in a company.
CREATE TABLE Posicao (
    Id INT NOT NULL,
    IdEmpresa INT NULL
);

-- Usuario: the users; the user import checks that a login, e-mail or registration is not another user's.
CREATE TABLE Usuario (
    Login NVARCHAR(200) NULL,
    Matricula NVARCHAR(50) NULL,
    Email NVARCHAR(200) NULL,
    Documento NVARCHAR(50) NULL,
    DocumentoTipo NVARCHAR(20) NULL,
    IdPosicao INT NULL
);

-- Versions: ModulosDAO reads SELECT Module FROM Versions GROUP BY Module.
CREATE TABLE Versions (
    Module NVARCHAR(50) NOT NULL
);
