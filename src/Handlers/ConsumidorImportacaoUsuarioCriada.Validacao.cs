/*
 * Validates the rows of a user import spreadsheet and moves the matching ImportacaoUsuario record
 * to its next status. Process reads the sheet, runs Validate on every data row and attaches any
 * messages to that row, always returning a successful list. ImportErrorHandle then stores the
 * error status and log file name when an operation has failed, while UpdateImportData moves a
 * successful import on to its waiting status. GenerateUnexpectedErrorLog builds a failed operation
 * with a one-row Excel log from an exception.
 */
using br.ixvanor.produto.core.dominio.Core.Extensions;
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using log4net;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioCriada : HandleMessageBase<ImportacaoUsuarioCriada>
    {
        #region Methods
        private OperationListResult<ExcelDataRow> Process(string path, bool allowNulls, bool isComplete)
        {
            // Collects every row read, valid or not, so the result keeps one entry per sheet row
            // and errors travel on the rows themselves.
            var processedRows = new List<ExcelDataRow>();

            // The duplicate ranges in Validate begin at row 3, which matches the 3 passed here as
            // the row Read works from.
            WorksheetHandler.Read(path, 1, (rowIndex, worksheet) => {
                // Held as dynamic so Validate can read each column as a member, such as
                // dataRow.Login.Valor, by its name in SPREADSHEET_COLUMNS.
                dynamic dataRow = new ExcelDataRow(rowIndex, SPREADSHEET_COLUMNS, worksheet.Cells, true);
                var result = Validate(dataRow, allowNulls: allowNulls, isComplete: isComplete, worksheet: worksheet) as string;

                // An empty result means no check fired, and the row is left without an error.
                if (result.IsNotEmpty())
                    dataRow.SetError(result);

                processedRows.Add(dataRow);
            }, 3);

            _log.Debug($"[DEBUG] Processada planilha de usuarios com {processedRows.Count} linhas.");

            // Success is true here even when rows carry errors, so callers have to inspect each
            // row to tell valid rows from invalid ones.
            return OperationListResult<ExcelDataRow>.Create(processedRows, true, "");
        }

        /// <summary>
        /// Checks one row and returns its messages joined with ';', or an empty text when the row
        /// is valid. Without allowNulls the CAMPOS_OBRIGATORIOS must be filled, and in a complete
        /// import the CAMPOS_OBRIGATORIOS_COMPLETA too. The other checks run on filled columns
        /// only: CPF, e-mail and its domain, repeats in the sheet (login, e-mail, registration,
        /// document), login, e-mail and registration held by another user, language, country,
        /// department list sizes and the leader. Validations reads the cell texts under the column
        /// names, the language also as SiglaIdioma and the country as NomePais.
        /// </summary>
        private string Validate(dynamic dataRow, bool allowNulls, bool isComplete, ExcelWorksheet worksheet)
        {
            // The cells of the whole sheet are used, not just this row, because the repeat and
            // leader checks compare the value against the other rows.
            var cells = worksheet.Cells;
            // The last used row bounds every range below, for example B3:B40 when the sheet ends
            // at row 40.
            var ultimaLinha = worksheet.Dimension.End.Row;
            // The Validations calls fill these through ref, and the message lambdas read them
            // afterwards, so each message can name the document of the user who already holds the
            // value.
            string dominio = null, documentoLogin = null, documentoEmail = null, documentoMatricula = null, documentoLider = null;

            // Idioma is copied twice because the language lookups read it as SiglaIdioma, and Pais
            // is exposed only as NomePais.
            var valor = new
            {
                Login = (string)dataRow.Login.Valor,
                TipoDocumento = (string)dataRow.TipoDocumento.Valor,
                Documento = (string)dataRow.Documento.Valor,
                Email = (string)dataRow.Email.Valor,
                Matricula = (string)dataRow.Matricula.Valor,
                Empresa = (string)dataRow.Empresa.Valor,
                Idioma = (string)dataRow.Idioma.Valor,
                SiglaIdioma = (string)dataRow.Idioma.Valor,
                NomePais = (string)dataRow.Pais.Valor,
                Departamento = (string)dataRow.Departamento.Valor,
                CodigoClienteDepartamento = (string)dataRow.CodigoClienteDepartamento.Valor,
                TipoDocumentoLider = (string)dataRow.TipoDocumentoLider.Valor,
                DocumentoLider = (string)dataRow.DocumentoLider.Valor
            };

            // Each When pairs a condition with its message, and details.Do later returns the
            // messages whose conditions hold.
            var details = GivenData<dynamic>.Validate(valor)
                                            .When(c => ((object)c.TipoDocumento).ToString().SafeTrim() == "1" && ((object)c.Documento).IsNotNullOrEmpty() && !Validations.Cpf(c.Documento),
                                                  _ => "O campo Documento não contém um CPF válido")
                                            .When(c => ((object)c.TipoDocumentoLider).ToString().SafeTrim() == "1" && ((object)c.DocumentoLider).IsNotNullOrEmpty() && !Validations.Cpf(c.DocumentoLider),
                                                  _ => "O campo DocumentoLider não contém um CPF válido")
                                            .When(c => ((object)c.Email).IsNotNullOrEmpty() && !Validations.Email(c.Email),
                                                  _ => "O campo Email não contém um e-mail válido")
                                            .When(c => Validations.Email(c.Email) && !Validations.ValidarDominioEmail(_dbContext, (object)c, ref dominio),
                                                  _ => "O domínio do campo Email não é permitido")
                                            .When(c => ((object)c.Login).IsNotNullOrEmpty() && Validations.IsDuplicate(cells, $"B3:B{ultimaLinha}", c.Login),
                                                  _ => "O campo Login está repetido na planilha")
                                            .When(c => ((object)c.Email).IsNotNullOrEmpty() && Validations.IsDuplicate(cells, $"G3:G{ultimaLinha}", c.Email),
                                                  _ => "O campo Email está repetido na planilha")
                                            .When(c => ((object)c.Matricula).IsNotNullOrEmpty() && Validations.IsDuplicate(cells, $"L3:L{ultimaLinha}", c.Matricula),
                                                  _ => "O campo Matricula está repetido na planilha")
                                            .When(c => ((object)c.Documento).IsNotNullOrEmpty() && Validations.IsDocumentDuplicate(cells, "E", $"F3:F{ultimaLinha}", c.TipoDocumento + c.Documento),
                                                  _ => "O campo Documento está repetido na planilha")
                                            .When(c => Validations.LoginInvalido(_dbContext, (object)c, ref documentoLogin),
                                                  _ => $"O campo Login já pertence ao usuário de documento {documentoLogin}")
                                            .When(c => Validations.EmailInvalido(_dbContext, (object)c, ref documentoEmail, cells, $"F3:F{ultimaLinha}", "G"),
                                                  _ => $"O campo Email já pertence ao usuário de documento {documentoEmail}")
                                            .When(c => Validations.MatriculaInvalida(_dbContext, (object)c, ref documentoMatricula),
                                                  _ => $"O campo Matricula já pertence ao usuário de documento {documentoMatricula} na mesma empresa")
                                            .When(c => ((object)c.Idioma).IsNotNullOrEmpty() && Validations.IdiomaInvalido(_dbContext, (object)c),
                                                  _ => "O campo Idioma contém um idioma inexistente")
                                            .When(c => Validations.PaisInvalido(_dbContext, (object)c),
                                                  _ => "O campo Pais contém um país inexistente")
                                            .When(c => Validations.TamanhoInvalido((object)c),
                                                  _ => "Os campos Departamento e CodigoClienteDepartamento não têm o mesmo número de itens")
                                            .When(c => ((object)c.DocumentoLider).IsNotNullOrEmpty() && Validations.LiderInvalido(_dbContext, (object)c, cells, "E", $"F3:F{ultimaLinha}", (object)(c.TipoDocumentoLider + c.DocumentoLider), ref documentoLider),
                                                  _ => "O líder não está na planilha nem entre os usuários");

            if (!allowNulls)
            {
                (isComplete ? CAMPOS_OBRIGATORIOS.Concat(CAMPOS_OBRIGATORIOS_COMPLETA) : CAMPOS_OBRIGATORIOS)
                    .Each(campo => details.When(_ => cells[((ExcelDataRow)dataRow).RowIndex, Array.IndexOf(SPREADSHEET_COLUMNS, campo) + 1].Text.IsNullOrEmpty(),
                                                _ => $"O campo {campo} é obrigatório"));
            }

            // Several failures on one row become a single text, for example "O campo Login está
            // repetido na planilha;O campo Pais contém um país inexistente".
            return string.Join(";", details.Do());
        }

        /// <summary>
        /// Receives a dynamic import whose Id selects the ImportacaoUsuario row to update.
        /// </summary>
        private OperationListResult<ExcelDataRow> ImportErrorHandle(OperationListResult<ExcelDataRow> operation, dynamic import)
        {
            _log.Debug("[DEBUG] Executando 'ImportErrorHandle'.");

            //Se foram encontrados erros, preenche a tabela ImportacaoUsuario.
            if (!operation.Success)
            {
                // On failure only the name of the error log is stored, not its full path.
                _log.Debug("[DEBUG] Atualizando erros na importacao");
                try
                {
                    var parameters = new
                    {
                        id = import.Id,
                        situacao = ImportacaoUsuarioSituacao.Erro.ToString(),
                        log = Path.GetFileName(operation.ErrorLogPath)
                    };

                    _dbContext.Execute("UPDATE ImportacaoUsuario SET Situacao = @situacao, NomeArquivoLog = @log WHERE id = @id", parameters);
                }
                catch (Exception ex)
                {
                    _log.Error("Erro ao atualizar erros na importacao", ex);
                    // If the update throws, a failure is returned with the same items but an empty
                    // message, and the exception is logged rather than rethrown.
                    return OperationListResult<ExcelDataRow>.Create(operation.Items, false, "");
                }
            }

            // A successful operation passes through untouched, without touching the database.
            return operation;
        }

        private OperationListResult<ExcelDataRow> GenerateUnexpectedErrorLog(int id, Exception exception)
        {
            // The import's id and the second-level timestamp keep log names distinct, for example
            // 12_05032024_142501, so two imports failing within the same second get two logs.
            var time = DateTime.Now.ToString("ddMMyyyy_HHmmss");
            // The log is written as an .xlsx file under LOG_DIRECTORY, built from the
            // inconsistency template.
            var logPath = $"{LOG_DIRECTORY}\\log_erro_inesperado_{id}_{time}.xlsx";
            var templateLog = $"{TEMPLATE_INCONSISTENCY_LOG}";

            _log.Debug("[DEBUG] Gerando log erro inesperado...");

            WorksheetHandler.Write(templateLog, logPath, worksheets =>
            {
                // The message goes to row 2, which places it below the template's first row. The 0
                // stored in column 1 stands in that row's first column for the failure, which
                // belongs to no single spreadsheet row.
                var worksheet = worksheets[1];
                worksheet.Cells[2, 1].Value = 0;
                // The message, stack trace and source are joined into one cell, separated by line
                // breaks.
                worksheet.Cells[2, 2].Value = $"Mensagem: {exception.Message} \r\n StackTrace:{exception.StackTrace} \r\n Source:{exception.Source}";
            });

            _log.Debug($"[DEBUG] Gerado log erro inesperado em: {logPath}.");

            // The returned list has no rows, success is false, and the log's file name is carried
            // as the result's message text.
            return OperationListResult<ExcelDataRow>.Create(new List<ExcelDataRow>(), false, Path.GetFileName(logPath));
        }

        private OperationListResult<ExcelDataRow> UpdateImportData(OperationListResult<ExcelDataRow> operation, dynamic import)
        {
            _log.Debug("[DEBUG] Executando 'UpdateImportData'.");

            // A failed operation is returned as it came, so an import that failed validation keeps
            // the status set by ImportErrorHandle.
            if (!operation.Success)
            {
                _log.Debug("[DEBUG] Cancelada atualizacao da importacao.");
                return operation;
            }

            _log.Debug("[DEBUG] Atualizando dados importacao");

            try
            {
                // Total counts every ImportacaoUsuarioVocabulario row not yet marked 'confirmado',
                // across the table and not only this import. A 'completa' import with none pending
                // goes to AguardandoRegrasSenha, and one with pending rows goes to
                // AguardandoMapeamento. A 'simples' import always goes to AguardandoRegrasSenha,
                // and any other Tipo gets NULL from the CASE.
                string cmd = @" UPDATE iu
                                    SET Situacao = CASE WHEN iu.Tipo = 'completa' AND t.Total = 0 
		                                THEN 'AguardandoRegrasSenha'
		                                WHEN iu.Tipo = 'completa' AND t.Total > 0 
		                                THEN 'AguardandoMapeamento'
		                                WHEN iu.Tipo = 'simples'
		                                THEN 'AguardandoRegrasSenha' END
                                  FROM ImportacaoUsuario iu (NOLOCK)
                                  CROSS JOIN (SELECT COUNT(1) Total
			                                    FROM ImportacaoUsuarioVocabulario (NOLOCK)
			                                   WHERE Situacao != 'confirmado') t
                                 WHERE iu.Id = @id";

                var parameters = new
                {
                    id = import.Id
                };

                _dbContext.Execute(cmd, parameters);
            }
            catch (Exception ex)
            {
                _log.Error("Erro ao atualizar dados da importacao", ex);
                // A failed update yields a failure that keeps the items, with an empty message,
                // and the exception is only logged.
                return OperationListResult<ExcelDataRow>.Create(operation.Items, false, "");
            }
            return operation;
        }
        #endregion
    }
}
