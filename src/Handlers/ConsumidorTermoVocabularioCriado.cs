/*
 * Creates vocabulary entries from a user-import event. The keywords found in Tipo pick one or more
 * entity tables. Each creator looks up the pt-BR language and the company, then checks for an
 * existing row. Only when none is found does it insert the base row and then its translation,
 * named with Para. The company is located through the import's data and vocabulary tables, using
 * the bracketed part of De. Every statement runs on its own, with no transaction.
 */
using System.Linq;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    using System.Reflection;
    using System.Text.RegularExpressions;
    using br.ixvanor.produto.core.dominio.Core.Extensions;
    using br.ixvanor.produto.core.eventos;
    using br.ixvanor.produto.core.eventos.Produtos.Core;
    using br.ixvanor.produto.core.infra.Extensions;
    using log4net;

    public class ConsumidorTermoVocabularioCriado : HandleMessageBase<TermoVocabularioCriadoEvento>
    {
        /// <summary>
        /// Captures the shortest text between a '[' and the next ']'. For example, 'Gerente [Filial
        /// Sul]' yields 'Filial Sul'. Only the first bracket pair is used.
        /// </summary>
        private const string pattern = @"\[(?<company>.*?)\]";
        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Built once per handler instance and reused by every Extract call.
        /// </summary>
        private Regex ExtractRegex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        public ConsumidorTermoVocabularioCriado(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(TermoVocabularioCriadoEvento message)
        {
            _log.Debug($"[DEBUG] Mensagem recebi para verificar vocabulario do tipo '{message.Tipo}' da importacao ({message.IdImportacao}), para: {message.Para}, codigo: {message.Codigo}, transient: {message.EhNovo}.");

            // The checks are independent ifs, so a Tipo matching several keywords runs every
            // matching creator; a level's Tipo (e.g. CargoNivel) also names the role, so the
            // role is left to types without the level keyword.
            if (message.Tipo.Match("empresa", RegexOptions.IgnoreCase)) CreateCompany(message);
            if (message.Tipo.Match("cargo", RegexOptions.IgnoreCase) && !message.Tipo.Match("nivel", RegexOptions.IgnoreCase)) CreateRole(message);
            if (message.Tipo.Match("departamento", RegexOptions.IgnoreCase)) CreateDepartment(message);
            if (message.Tipo.Match("nivel", RegexOptions.IgnoreCase)) CreateLevel(message);
            if (message.Tipo.Match("unidade", RegexOptions.IgnoreCase)) CreateUnit(message);
        }

        /// <summary>
        /// Stops when the company lookup already finds a row for this import. Otherwise the new
        /// Empresa Id comes back through OUTPUT INSERTED.Id and links the pt-BR translation row.
        /// </summary>
        private void CreateCompany(TermoVocabularioCriadoEvento message)
        {
            var idioma = FindLanguage();
            var company = FindCompany(message);
            if (company != null) return;

            const string sql = @"INSERT INTO empresa(IdentificadorCliente) output INSERTED.Id VALUES(@codigo)";
            var idempresa = _dbContext.ExecuteScalar<int>(sql, new
            {
                codigo = message.Codigo
            });

            const string sqlTraducao = @"INSERT INTO empresatraducao(Nome, IdIdioma, IdEmpresa) VALUES(@nome, @idioma, @idempresa)";
            // The scalar returned by this translation insert is discarded.
            _dbContext.ExecuteScalar<int>(sqlTraducao, new
            {
                nome = message.Para,
                idioma = idioma.Id,
                idempresa
            });
        }

        /// <summary>
        /// Unit, role, department and level differ only in the table name they pass to Create.
        /// </summary>
        private void CreateUnit(TermoVocabularioCriadoEvento message)
        {
            Create("EmpresaUnidade", message);
        }

        private void CreateRole(TermoVocabularioCriadoEvento message)
        {
            Create("Cargo", message);
        }

        private void CreateDepartment(TermoVocabularioCriadoEvento message)
        {
            Create("Departamento", message);
        }

        private void CreateLevel(TermoVocabularioCriadoEvento message)
        {
            Create("EmpresaCargoNivel", message);
        }

        /// <summary>
        /// The table name is interpolated into the SQL, and the four callers pass literal names.
        /// For 'Cargo', the rows go to Cargo and CargoTraducao, and the link column is IdCargo.
        /// </summary>
        private void Create(string table, TermoVocabularioCriadoEvento message)
        {
            var idioma = FindLanguage();
            var company = FindCompany(message);
            // company.Id scopes the lookup, and a found row ends the method, so a repeated event
            // inserts nothing.
            var entity = Find(table, message.Codigo, company.Id, message.De, message.EhNovo);
            if (entity != null) return;

            string sql = $@"INSERT INTO {table}(IdentificadorCliente, IdEmpresa) output INSERTED.Id VALUES(@codigo, @idempresa)";
            var id = _dbContext.ExecuteScalar<int>(sql, new
            {
                codigo = message.Codigo,
                idempresa = company.Id
            });

            string sqlTraducao = $@"INSERT INTO {table}Traducao(Nome, IdIdioma, Id{table}) VALUES(@nome, @idioma, @id)";
            _dbContext.ExecuteScalar<int>(sqlTraducao, new
            {
                nome = message.Para,
                idioma = idioma.Id,
                id
            });
        }

        /// <summary>
        /// Every translation written by this handler uses this pt-BR Id, whatever language the
        /// import had.
        /// </summary>
        private dynamic FindLanguage()
        {
            return _dbContext.Query<dynamic>($@"SELECT Id FROM  Idioma (NOLOCK) WHERE Sigla = 'pt-BR'").FirstOrDefault();
        }

        /// <summary>
        /// With transient (EhNovo) set, a row also matches when its translation name equals a
        /// vocabulary Para whose De is the trimmed from value and whose Tipo is the table name.
        /// Otherwise only the code is matched, as Id or as IdentificadorCliente. Both searches stay
        /// within companyId and return the first row or null.
        /// </summary>
        private dynamic Find(string table, string customerId, int companyId, string from, bool transient)
        {
            if (transient)
            {
                return _dbContext.Query<dynamic>($@"SELECT o.Id
                                                      FROM {table} o (NOLOCK)
                                                      JOIN {table}Traducao t (NOLOCK)
                                                        ON o.Id = t.Id{table}
                                                      JOIN ImportacaoUsuarioVocabulario iuv (NOLOCK)
                                                        ON t.Nome = iuv.Para
                                                     WHERE (o.IdentificadorCliente = CONVERT(VARCHAR(100), @customerId) OR (iuv.De = LTRIM(RTRIM(@from)) AND iuv.Tipo = '{table}'))
                                                       AND o.IdEmpresa = @companyId", new
                {
                    customerId,
                    companyId,
                    from
                }).FirstOrDefault();
            }

            // The code is also tried as a numeric Id, only when it has digits alone, since
            // CONVERT(BIGINT) fails in SQL Server on any other code.
            return _dbContext.Query<dynamic>($@"SELECT Id FROM {table} (NOLOCK) WHERE (Id = CASE WHEN @customerId NOT LIKE '%[^0-9]%' THEN CONVERT(BIGINT, @customerId) END OR IdentificadorCliente = CONVERT(VARCHAR(100), @customerId)) AND IdEmpresa = @companyId", new
            {
                customerId,
                companyId
            }).FirstOrDefault();
        }

        /// <summary>
        /// Keeps the import rows whose Empresa equals the extracted name and maps that name through
        /// the 'empresa' vocabulary entries to a customer code. It returns the first Empresa with
        /// that IdentificadorCliente, or null when any join finds nothing.
        /// </summary>
        private dynamic FindCompany(TermoVocabularioCriadoEvento message)
        {
            var name = Extract(message.De);

            var sql = @"SELECT TOP(1) e.Id
                                     FROM (SELECT Empresa 
                                             FROM ImportacaoUsuarioDados  (NOLOCK)
                                            WHERE IdImportacao = @id) iud
                                     JOIN ImportacaoUsuarioVocabulario iuv (NOLOCK)
                                       ON iud.Empresa = iuv.De
                                      AND iuv.Tipo = 'empresa'
                                     JOIN Empresa e (NOLOCK)
                                       ON iuv.CodigoCliente = e.IdentificadorCliente
                                    WHERE empresa = @companyName";
            return _dbContext.Query<dynamic>(sql, new
            {
                id = message.IdImportacao,
                companyName = name
            }).FirstOrDefault();
        }

        private string Extract(string value)
        {
            var match = ExtractRegex.Match(value);

            // When De has no brackets, the group value is empty and OrDefault is given the whole
            // De as its fallback.
            return match.Groups["company"].Value.OrDefault(value);
        }
    }
}
