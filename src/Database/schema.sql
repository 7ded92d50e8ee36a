-- Tables for the SQL Server stand-in (stubs/SqlServer), written in T-SQL; the stand-in creates them in SQLite.
-- Agenda, CalendarioGeralConsolidado, CalendarioIndividualConsolidado: the calendar handlers (src/Handlers/Calendario)
-- delete calendar rows by these columns.
CREATE TABLE Agenda (
    Id INT NOT NULL,
    IdTurmaPresencial INT NULL
);

CREATE TABLE CalendarioGeralConsolidado (
    IdCurso INT NOT NULL,
    IdTurma INT NULL,
    IdAgenda INT NULL,
    IdAula INT NULL,
    Tipo NVARCHAR(50) NOT NULL
);

CREATE TABLE CalendarioIndividualConsolidado (
    IdUsuario INT NOT NULL,
    TipoConteudo NVARCHAR(100) NOT NULL,
    Identificador1 INT NULL,
    Identificador2 INT NULL,
    Identificador3 INT NULL,
    Identificador4 INT NULL
);

-- Configuracao: Utilitario.ConfiguraUrlWebAPI inserts without a column list ('Webapi','UrlWebApi',@Url,'Url da WebAPI.').
CREATE TABLE Configuracao (
    Grupo NVARCHAR(100) NULL,
    Chave NVARCHAR(200) NOT NULL,
    Valor NVARCHAR(MAX) NULL,
    Descricao NVARCHAR(500) NULL
);

-- CursoAvaliacaoPesquisa: the calendar handlers join it to find a course's survey rows.
CREATE TABLE CursoAvaliacaoPesquisa (
    Id INT NOT NULL,
    IdCurso INT NOT NULL
);

-- Versions: ModulosDAO reads SELECT Module FROM Versions GROUP BY Module.
CREATE TABLE Versions (
    Module NVARCHAR(50) NOT NULL
);
