/*
 * Imports spreadsheets attached to a target-audience rule and links their rows to the rule in the
 * database. Process loads the rule by the message id and runs the exceptions import, then the
 * configuration import, then Finish. Each import is one composed pipeline of four steps. It reads
 * the sheet into ExcelDataRow items, checks them and inserts them, writes an inconsistency
 * workbook when any row carries an error, and, when that happened, stores the log file name on the
 * rule. Every step receives and returns an OperationListResult<ExcelDataRow>, and steps mark bad
 * rows with SetError instead of throwing.
 */
using br.ixvanor.produto.core.infra.Extensions;
using br.ixvanor.produto.core.dominio.Core.Extensions;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using log4net;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using Castle.Core.Internal;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    /// <summary>
    /// Handles RegraPublicoAlvoCriada messages, using the _dbContext supplied to the base class for
    /// every query and command.
    /// </summary>
    public class ConsumidorRegraPublicoCriada : HandleMessageBase<RegraPublicoAlvoCriada>
    {
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string BASEADDRESS = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Folder holding the uploaded spreadsheets; the rule's file names are appended to it with
        /// a backslash.
        /// </summary>
        private readonly string DIRECTORY = ConfigurationManager.AppSettings["DiretorioUploadPlanilhaRegraPublico"];
        private readonly string LOG_DIRECTORY = ConfigurationManager.AppSettings["DiretorioLogsRegrasPublico"];
        /// <summary>
        /// Path of the workbook copied for every inconsistency log, whether the log is for
        /// exceptions or configurations.
        /// </summary>
        private readonly string TEMPLATE_INCONSISTENCY_LOG = ConfigurationManager.AppSettings["TemplateLogInconsistencia"];

        /// <summary>
        /// Column names for the exceptions sheet, in sheet order; rows expose each cell under these
        /// names, read later as row.Origem, row.Tipo and row.Valor.
        /// </summary>
        private readonly string[] SPREADSHEET_USER_EXCEPTIONS_COLUMNS = new[] { "Origem", "Tipo", "Valor" };
        /// <summary>
        /// Column names for the configuration sheet, read later as row.Empresa, row.Departamento,
        /// row.Cargo, row.Nivel and row.Unidade.
        /// </summary>
        private readonly string[] SPREADSHEET_CONFIGURATIONS_COLUMNS = new[] { "Empresa", "Departamento", "Cargo", "Nivel", "Unidade" };

        /// <summary>
        /// The only user columns a lookup may use; UserSearchField maps an Origem cell onto one of
        /// these or onto null.
        /// </summary>
        private static readonly string[] USER_SEARCH_FIELDS = new[] { "matricula", "documento" };

        public ConsumidorRegraPublicoCriada(IDbContext dbContext) : base(dbContext) { }

        protected override void Process(RegraPublicoAlvoCriada message)
        {
            _log.Debug($"[DEBUG] Mensagem para criar regra ({message.Id}) de publico recebida.");

            // FirstOrDefault yields null when no rule has the id, and the first member access on
            // rule inside the callback then throws.
            var rule = _dbContext.Query<dynamic>("SELECT * FROM RegraPublicoAlvo WHERE id = @id", new { message.Id })
                                 .FirstOrDefault();

            // The exceptions import runs before the configuration import, and Finish runs last.
            // Any exception in the first callback stops the remaining steps and is logged by the
            // second callback with the message id.
            Watcher.Run(
                () =>
                {
                    LoadExceptionsSettings(rule);
                    LoadConfigSettings(rule);
                    Finish(rule);
                    _log.Debug("[DEBUG] Importacao validada e dados carregados com sucesso.");
                },
                (ex) =>
                {
                    _log.Error($"Ops! Alguma coisa deu errado no processamento da regra de publico: {message.Id}.", ex);
                },
                false);
        }

        /// <summary>
        /// Moves the rule from 'Pendente' to 'NaoConfirmada' and returns the affected row count. If
        /// an error handler already set the status, the Situacao filter matches nothing and the
        /// count is 0.
        /// </summary>
        private int Finish(dynamic rule)
        {
            return _dbContext.Execute(
                @"UPDATE RegraPublicoAlvo
                                           SET Situacao = 'NaoConfirmada'
                                         WHERE Id = @IdRegra
                                           AND Situacao = 'Pendente'",
                new
                {
                    IdRegra = rule.Id
                });
        }

        private void LoadConfigSettings(dynamic rule)
        {
            // A rule with no configuration file skips this import entirely.
            if (((string)rule.ArquivoConfiguracao).IsNullOrEmpty()) return;

            // get path
            string path = $"{DIRECTORY}\\{rule.ArquivoConfiguracao}";

            _log.Debug($"[DEBUG] Caminho da planilha de excecoes {path}");

            // Configuration rows get no per-row validation (the validator always returns an empty
            // string), so every error comes from LoadConfigurations.
            var pipeline = Combinators.Compose<string, OperationListResult<ExcelDataRow>>(
                c => Process(c, SPREADSHEET_CONFIGURATIONS_COLUMNS, row => ""))
                .Compose(c => LoadConfigurations(c, rule))
                .Compose(c => CreateInconsistencyLog(c, "log_inconsistencias_regra_publicoalvo"))
                .Compose(c => ConfigurationErroHandle(c, rule));

            pipeline(path);

            _log.Debug("[DEBUG] Executado 'LoadExceptionsSettings'");
        }

        private void LoadExceptionsSettings(dynamic rule)
        {
            _log.Debug("[DEBUG] Executando 'LoadExceptionsSettings'");

            // A rule with no exceptions file skips this import entirely.
            if (((string)rule.ArquivoExcecoes).IsNullOrEmpty()) return;             

            // get path
            string path = $"{DIRECTORY}\\{rule.ArquivoExcecoes}";

            _log.Debug($"[DEBUG] Caminho da planilha de excecoes {path}");

            // Exception rows are validated by ValidateException while being read. LoadExceptions
            // then inserts only the rows that passed, and CreateInconsistencyLog collects failures
            // from both stages.
            var pipeline = Combinators.Compose<string, OperationListResult<ExcelDataRow>>(
                c => Process(c, SPREADSHEET_USER_EXCEPTIONS_COLUMNS, ValidateException))
                .Compose(c => LoadExceptions(c, rule))
                .Compose(c => CreateInconsistencyLog(c, "log_inconsistencias_excecoes_publicoalvo"))
                .Compose(c => ExceptionsErroHandle(c, rule));

            pipeline(path);

            _log.Debug("[DEBUG] Executado 'LoadExceptionsSettings'");
        }
        
        /// <summary>
        /// Reads the sheet at path and builds one ExcelDataRow per worksheet row, keyed by the
        /// given column names. It runs the optional validator on each row and always returns a
        /// successful result holding every row, valid or not.
        /// </summary>
        private OperationListResult<ExcelDataRow> Process(string path, string[] columns, Func<dynamic, string> validate)
        {
            _log.Debug("[DEBUG] Processando planilha 'Process'");

            var processedRows = new System.Collections.Generic.List<ExcelDataRow>();

            WorksheetHandler.Read(path, 1, (rowIndex, worksheet) =>
            {
                var row = new ExcelDataRow(rowIndex, columns, worksheet.Cells);
                // With a null validator, validateError stays null and the row is not marked.
                string validateError = validate?.Invoke(row);

                // Only a non-empty message marks the row. An empty string, as returned by the
                // configuration validator or by ValidateException when no rule fires, leaves it
                // clean.
                if (validateError.IsNotEmpty())
                    row.SetError(validateError);

                processedRows.Add(row);

            }, 2);

            _log.Debug($"[DEBUG] Processada planilha excecoes com {processedRows.Count} linhas.");

            return OperationListResult<ExcelDataRow>.Create(processedRows, true, "");
        }

        /// <summary>
        /// Writes the rows that carry errors into a copy of the template and, when there are any,
        /// replaces the result with a failed one listing only those rows. When no row has an error,
        /// the input comes back unchanged and still successful.
        /// </summary>
        private OperationListResult<ExcelDataRow> CreateInconsistencyLog(OperationListResult<ExcelDataRow> rows, string suffix)
        {
            string pattern = "ddMMyyyy_HHmmss";
            var currentTime = DateTime.Now.ToString(pattern);
            // The file name is the suffix, then a timestamp with day, month and year, then hour,
            // minute and second, so two runs in the same second produce the same name.
            string logPath = $"{LOG_DIRECTORY}\\{suffix}_{currentTime}.xlsx";
            string templatePath = $@"{TEMPLATE_INCONSISTENCY_LOG}";
            var errors = rows.Items.Where(c => c.HasError).ToList();

            if (errors.Any())
            {
                _log.Debug($"[DEBUG] Caminho para gerar log de inconsistencias {logPath}.");

                WorksheetHandler.Write(templatePath, logPath, worksheets =>
                {
                    var worksheet = worksheets[1];

                    errors.EachWithIndex((kv, rowIndex) =>
                    {
                        // Column 1 holds the row's index in the source sheet and column 2 its
                        // joined error messages, so a reader can find the offending line in the
                        // uploaded file.
                        worksheet.Cells[rowIndex, 1].Value = kv.RowIndex;
                        worksheet.Cells[rowIndex, 2].Value = kv.ErrorMessage;
                    }, 2);
                });

                _log.Debug("[DEBUG] Log de inconsistencias gerado.");

                // The log path travels in the result and is read back by the error handlers as
                // ErrorLogPath; only the file name part is stored on the rule.
                return OperationListResult<ExcelDataRow>.Create(errors, false, logPath);
            }

            return rows;
        }

        /// <summary>
        /// Runs only when CreateInconsistencyLog marked the result as failed. It sets the rule to
        /// NaoConfirmada and records the configuration log file name, then returns the rows
        /// untouched.
        /// </summary>
        private OperationListResult<ExcelDataRow> ConfigurationErroHandle(OperationListResult<ExcelDataRow> rows, dynamic rule)
        {
            if (!rows.Success)
            {
                var parameters = new
                {
                    id = rule.Id,
                    situacao = RegraPublicoAlvoSituacao.NaoConfirmada.ToString(),
                    log = Path.GetFileName(rows.ErrorLogPath)
                };

                _dbContext.Execute(
                    $@"UPDATE RegraPublicoAlvo 
                                        SET Situacao = @situacao, ArquivoLogConfiguracao = @log 
                                      WHERE id = @id",
                    parameters);
            }

            return rows;
        }

        /// <summary>
        /// Same as ConfigurationErroHandle, but writes the log name to ArquivoLogExcecoes.
        /// </summary>
        private OperationListResult<ExcelDataRow> ExceptionsErroHandle(OperationListResult<ExcelDataRow> rows, dynamic rule)
        {
            if (!rows.Success)
            {
                var parameters = new
                {
                    id = rule.Id,
                    situacao = RegraPublicoAlvoSituacao.NaoConfirmada.ToString(),
                    log = Path.GetFileName(rows.ErrorLogPath)
                };

                _dbContext.Execute(
                    $@"UPDATE RegraPublicoAlvo 
                                        SET Situacao = @situacao, ArquivoLogExcecoes = @log 
                                      WHERE id = @id",
                    parameters);
            }

            return rows;
        }

        /// <summary>
        /// Links each configuration row's company, department, role, unit and role level to the
        /// rule, collecting one message per failed lookup. The messages are joined with ';' as the
        /// row's error. Every row is processed, because this pipeline has no earlier validation.
        /// </summary>
        private OperationListResult<ExcelDataRow> LoadConfigurations(OperationListResult<ExcelDataRow> rows, dynamic rule)
        {
            _log.Debug("[DEBUG] Inserindo configuracoes da regra de publico.");

            rows.Items.Cast<dynamic>().ForEach(row =>
            {
                // Stays 0 when Empresa is empty or not found, and the later lookups then filter on
                // IdEmpresa = 0.
                var companyId = 0;
                var details = new System.Collections.Generic.List<string>();

                if (((object)row.Empresa).IsNullOrEmpty()) details.Add("O campo Empresa é obrigatório");

                if (((object)row.Empresa).IsNotNullOrEmpty())
                {
                    string relCode = row.Empresa.ToString();
                    // Any value not above zero counts as company not found.
                    companyId = FindOrInsertCompany(relCode, (int)rule.Id);

                    if (!(companyId > 0)) details.Add("Empresa não encontrada");
                }

                if (((object)row.Departamento).IsNotNullOrEmpty())
                {
                    const string table = "RegraPublicoAlvoDepartamento";
                    const string tableRel = "Departamento";
                    const string idRel = "IdDepartamento";

                    int ruleId = rule.Id;

                    string relCode = row.Departamento.ToString();

                    // The department is searched by its translated name within the row's company.
                    bool found = FindOrInsertConfiguration(table, tableRel, idRel, companyId, ruleId, relCode);

                    if (!found) details.Add("Departamento não encontrado");
                }

                if (((object)row.Cargo).IsNotNullOrEmpty())
                {
                    const string table = "RegraPublicoAlvoCargo";
                    const string tableRel = "Cargo";
                    const string idRel = "IdCargo";

                    int ruleId = rule.Id;

                    string relCode = row.Cargo.ToString();

                    bool found = FindOrInsertConfiguration(table, tableRel, idRel, companyId, ruleId, relCode);

                    if (!found) details.Add("Cargo não encontrado");
                }                

                if (((object)row.Unidade).IsNotNullOrEmpty())
                {
                    const string table = "RegraPublicoAlvoUnidade";
                    // Units live in EmpresaUnidade, so the translation table queried is
                    // EmpresaUnidadeTraducao and the link column is IdEmpresaUnidade.
                    const string tableRel = "EmpresaUnidade";
                    const string idRel = "IdEmpresaUnidade";

                    int ruleId = rule.Id;

                    string relCode = row.Unidade.ToString();

                    bool found = FindOrInsertConfiguration(table, tableRel, idRel, companyId, ruleId, relCode);

                    if (!found) details.Add("Unidade não encontrada");
                }                

                if (((object)row.Nivel).IsNotNullOrEmpty())
                {
                    const string table = "RegraPublicoAlvoCargoNivel";
                    // Role levels live in EmpresaCargoNivel, queried through
                    // EmpresaCargoNivelTraducao.
                    const string tableRel = "EmpresaCargoNivel";
                    const string idRel = "IdEmpresaCargoNivel";

                    int ruleId = rule.Id;

                    string relCode = row.Nivel.ToString();


                    bool found = FindOrInsertConfiguration(table, tableRel, idRel, companyId, ruleId, relCode);

                    if (!found) details.Add("Nível de cargo não encontrado");
                }                

                // Example: an empty Empresa with an unknown Cargo gives "O campo Empresa é
                // obrigatório;Cargo não encontrado" on the row.
                if (details.Any())
                {
                    string result = string.Join(";", details);
                    ((ExcelDataRow)row).SetError(result);
                }
            });

            _log.Debug("[DEBUG] Inseridas configuracoes da regra de publico.");

            return rows;
        }

        /// <summary>
        /// Checks whether tableRel has a record of companyId whose translation in tableRel +
        /// "Traducao" is named relCode. It then links every such record to the rule in table. The
        /// insert runs even when nothing was found, in which case it adds no rows, and the returned
        /// flag reflects only the check.
        /// </summary>
        private bool FindOrInsertConfiguration(string table, string tableRel, string idRel, int companyId, int ruleId, string relCode)
        {
            var found = _dbContext.ExecuteScalar<bool>(
                $@"SELECT CASE WHEN COUNT(tr.Id) > 0 
                                                                     THEN CAST(1 AS BIT)
                                                                     ELSE CAST(0 AS BIT) END
                                                            FROM {tableRel} tr
                                                            JOIN {tableRel}Traducao ttr
                                                              ON tr.Id = ttr.{idRel}
                                                           WHERE ttr.Nome = @identificador
                                                             AND tr.IdEmpresa = @idEmpresa",
                new { identificador = relCode, idEmpresa = companyId });

            // The LEFT JOIN with "r.Id IS NULL" skips records already linked to this rule, so
            // importing the same sheet twice adds no duplicate links.
            _dbContext.Execute(
                $@"INSERT INTO {table}(IdRegra, {idRel})
                                SELECT DISTINCT @idRegra, tr.Id 
                                    FROM {tableRel} tr
                                    JOIN {tableRel}Traducao ttr
                                    ON tr.Id = ttr.{idRel}
                                    LEFT JOIN {table} r
                                    ON tr.Id = r.{idRel}
                                    AND r.IdRegra = @idRegra
                                    WHERE ttr.Nome = @identificador
                                    AND tr.IdEmpresa = @idEmpresa
                                    AND r.Id IS NULL",
                new { idRegra = ruleId, identificador = relCode, idEmpresa = companyId });

            return found;
        }

        /// <summary>
        /// Returns the id of a company whose translation is named relCode, and links every company
        /// with that name to the rule unless it is already linked. The id from OUTPUT INSERTED is
        /// discarded; only the looked-up id is returned.
        /// </summary>
        private int FindOrInsertCompany(string relCode, int ruleId)
        {
            var found = _dbContext.ExecuteScalar<int>(
                @"SELECT tr.Id
                                                        FROM Empresa tr
                                                        JOIN EmpresaTraducao ttr
                                                          ON tr.Id = ttr.IdEmpresa
                                                        WHERE ttr.Nome = @identificador",
                new { identificador = relCode });

            // Unlike FindOrInsertConfiguration, neither query here filters by company, since the
            // company is what is being resolved.
            _dbContext.ExecuteScalar<int?>(
                @"INSERT INTO RegraPublicoAlvoEmpresa(IdRegra, IdEmpresa)
                                            OUTPUT INSERTED.Id
                                            SELECT DISTINCT @idRegra, tr.Id 
                                            FROM Empresa tr
                                            JOIN EmpresaTraducao ttr
                                                ON tr.Id = ttr.IdEmpresa
                                            LEFT JOIN RegraPublicoAlvoEmpresa r
                                                ON tr.Id = r.IdEmpresa
                                                AND r.IdRegra = @idRegra
                                            WHERE ttr.Nome = @identificador
                                                AND r.Id IS NULL",
                new { idRegra = ruleId, identificador = relCode }
                );

            return found;
        }

        /// <summary>
        /// For each row that passed ValidateException, this checks that the user exists under the
        /// column named by Origem and adds that user as an exception to the rule. Rows whose user
        /// is missing get "Usuário não encontrado", which CreateInconsistencyLog then picks up.
        /// </summary>
        private OperationListResult<ExcelDataRow> LoadExceptions(OperationListResult<ExcelDataRow> rows, dynamic rule)
        {
            _log.Debug("[DEBUG] Inserindo excecoes da regra de publico.");

            rows.Items.Where(c => !c.HasError).Cast<dynamic>().ForEach(row =>
            {
                string origem = row.Origem.ToString();
                // Trimming and letter case of Origem are handled inside UserSearchField, so "
                // Matricula " still selects the matricula column.
                bool found = FindUser(origem, row.Valor.ToString());

                if (!found)
                {
                    ((ExcelDataRow)row).SetError("Usuário não encontrado");
                    _log.Debug($"[DEBUG] Usuario {row.Valor} nao encontrado.");
                }
                else
                {
                    // FindUser returned true, so UserSearchField(origem) is non-null here. The
                    // LEFT JOIN skips users already excepted for this rule, and each matching
                    // user's IdPessoa is stored as IdUsuario.
                    _dbContext.Execute(
                    $@"INSERT INTO RegraPublicoAlvoUsuarioExcecao(IdRegra, IdUsuario) 
                                              SELECT @IdRegra, IdPessoa
                                                FROM Usuario u
                                                LEFT JOIN RegraPublicoAlvoUsuarioExcecao rue
                                                  ON u.IdPessoa = rue.IdUsuario
                                                 AND rue.IdRegra = @IdRegra
                                               WHERE {UserSearchField(origem)} = @valor
                                                 AND rue.IdUsuario IS NULL",
                    new { IdRegra = rule.Id, valor = row.Valor.ToString() });
                }                
            });

            _log.Debug("[DEBUG] Inseridas excecoes da regra de publico.");

            return rows;
        }

        /// <summary>
        /// metodo para verificar se o usuario existe
        /// </summary>
        private bool FindUser(string field, string value)
        {
            string column = UserSearchField(field);

            // An Origem outside USER_SEARCH_FIELDS is reported as not found instead of being used
            // as a column name.
            if (column == null) return false;

            // The CASE yields a single bit row, true when at least one Usuario matches the value.
            return _dbContext.Query<bool>(
                $@"SELECT CASE WHEN COUNT(IdPessoa) > 0 
                                                         THEN CAST(1 AS BIT) 
                                                         ELSE CAST(0 AS BIT) END Found
                                               FROM Usuario
                                              WHERE {column} = @value", new { value }).FirstOrDefault();
        }

        /// <summary>
        /// Returns the entry of USER_SEARCH_FIELDS equal to the trimmed field, ignoring case, or
        /// null when none matches or field is null.
        /// </summary>
        private static string UserSearchField(string field)
        {
            return USER_SEARCH_FIELDS.FirstOrDefault(f => f.Equals(field?.Trim(), StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Builds the validation messages for one exceptions row and joins them with ';'; an empty
        /// result means the row is valid. Origem and Tipo must pair up: "documento" requires Tipo
        /// "1" and "matricula" requires Tipo "2". For example, Origem "documento" with Tipo "2"
        /// gives "O campo Origem e Tipo não conferem". An empty Origem and an empty Valor together
        /// give two messages joined by ';'.
        /// </summary>
        private string ValidateException(dynamic dataRow)
        {
            var details = GivenData<dynamic>.Validate((object)dataRow)
                                              .When(c => ((object)c.Origem).IsNullOrEmpty(),
                                                    _ => "O campo Origem é obrigatório")
                                              .When(c => ((object)c.Origem).IsNotNullOrEmpty() && !((object)c.Origem).ToString().Match(@"(matricula|documento)", RegexOptions.IgnoreCase),
                                                   _ => "O campo Origem contém um valor diferente de matricula e documento")
                                                    .When(c => ((object)c.Tipo).IsNullOrEmpty(),
                                                   _ => "O campo Tipo é obrigatório")
                                                    .When(c => ((object)c.Tipo).IsNotNullOrEmpty() && !((object)c.Tipo).ToString().Match(@"(1|2)", RegexOptions.IgnoreCase),
                                                   _ => "O campo Tipo contém um valor diferente de 1 e 2")
                                                    .When(c => ((object)c.Origem).IsNotNullOrEmpty() && ((object)c.Tipo).IsNotNullOrEmpty() &&
                                                               (((object)c.Origem).ToString().SafeTrim().Equals("documento", StringComparison.InvariantCultureIgnoreCase) && !((object)c.Tipo).ToString().SafeTrim().Equals("1")),
                                                   _ => "O campo Origem e Tipo não conferem")
                                                    .When(c => ((object)c.Origem).IsNotNullOrEmpty() && ((object)c.Tipo).IsNotNullOrEmpty() &&
                                                               (((object)c.Origem).ToString().SafeTrim().Equals("matricula", StringComparison.InvariantCultureIgnoreCase) && !((object)c.Tipo).ToString().SafeTrim().Equals("2")),
                                                   _ => "O campo Origem e Tipo não conferem")
                                              .When(c => ((object)c.Valor).IsNullOrEmpty(),
                                                    _ => "O campo Valor é obrigatório")
                                                              .Do();

            // Process treats an empty string as success, so a row with no messages is left
            // unmarked.
            return string.Join(";", details);
        }
    }
}
