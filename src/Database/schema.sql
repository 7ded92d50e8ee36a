-- Tables for the SQL Server stand-in (stubs/SqlServer), written in T-SQL; the stand-in creates them in SQLite.
-- Configuracao: Utilitario.ConfiguraUrlWebAPI inserts without a column list ('Webapi','UrlWebApi',@Url,'Url da WebAPI.').
CREATE TABLE Configuracao (
    Grupo NVARCHAR(100) NULL,
    Chave NVARCHAR(200) NOT NULL,
    Valor NVARCHAR(MAX) NULL,
    Descricao NVARCHAR(500) NULL
);

-- InscricaoAutomaticaConteudo, PublicoAlvo, Trilha, TrilhaEmpresa, TrilhaEmpresaIndicadoPara, UsuarioPublicoAlvo and
-- UsuariosTrilha: Queries.SqlInserirUsuariosTrilhaGeral enrols the audiences' users in the trails (ConsumidorTrilhaAlterada).
CREATE TABLE InscricaoAutomaticaConteudo (
    IdConteudo INT NOT NULL,
    TipoConteudo NVARCHAR(50) NOT NULL,
    IdPublicoAlvo INT NOT NULL
);

CREATE TABLE PublicoAlvo (
    Id INT NOT NULL,
    Hierarquia NVARCHAR(500) NULL
);

CREATE TABLE Trilha (
    Id INT NOT NULL,
    Tipo NVARCHAR(50) NULL,
    Status NVARCHAR(50) NULL,
    Visibilidade NVARCHAR(50) NULL
);

CREATE TABLE TrilhaEmpresa (
    Id INT NOT NULL,
    IdTrilha INT NOT NULL
);

CREATE TABLE TrilhaEmpresaIndicadoPara (
    IdTrilhaEmpresa INT NOT NULL,
    IdPublicoAlvo INT NOT NULL
);

CREATE TABLE UsuarioPublicoAlvo (
    IdPublicoAlvo INT NOT NULL,
    IdUsuario INT NOT NULL,
    DataFinal DATETIME NULL
);

CREATE TABLE UsuariosTrilha (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Ativo BIT NOT NULL,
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
