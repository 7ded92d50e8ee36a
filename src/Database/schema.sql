-- Tables for the SQL Server stand-in (stubs/SqlServer), written in T-SQL; the stand-in creates them in SQLite.
-- Configuracao: Utilitario.ConfiguraUrlWebAPI inserts without a column list ('Webapi','UrlWebApi',@Url,'Url da WebAPI.').
CREATE TABLE Configuracao (
    Grupo NVARCHAR(100) NULL,
    Chave NVARCHAR(200) NOT NULL,
    Valor NVARCHAR(MAX) NULL,
    Descricao NVARCHAR(500) NULL
);

-- Versions: ModulosDAO reads SELECT Module FROM Versions GROUP BY Module.
CREATE TABLE Versions (
    Module NVARCHAR(50) NOT NULL
);
