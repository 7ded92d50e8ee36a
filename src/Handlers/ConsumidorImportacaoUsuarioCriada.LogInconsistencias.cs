using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.core.dominio.Core.Extensions;
using System;
using System.Collections.Generic;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioCriada : HandleMessageBase<ImportacaoUsuarioCriada>
    {
        #region Métodos privados

        /// <summary>
        /// Remove os itens não confirmados da tabela ImportacaoUsuarioVocabulario
        /// </summary>
        /// <param name="operation">Resultado da operação (valido, etc)</param>
        /// <param name="importType">Tipo de importação</param>
        OperationListResult<ExcelDataRow> CleanTemporaryTable(OperationListResult<ExcelDataRow> operation, string importType)
        {
            // The delete only runs when importType equals the ImportacaoUsuario name, because the
            // WHERE clause compares the two parameters. Any other type leaves the table untouched.
            // The operation is always returned unchanged.
            _log.Debug($"[DEBUG] Executando 'CleanTemporaryTable'.");

            // quando o tipo é importação de usuário, os itens não confirmados devem ser removidos da tabela ImportacaoUsuarioVocabulario
            this._dbContext.Execute(
                "DELETE FROM ImportacaoUsuarioVocabulario WHERE Situacao <> 'confirmado' AND @TipoImportacaoUsuario = @ImportType;",
                new { TipoImportacaoUsuario = ImportacaoUsuarioTipo.ImportacaoUsuario.ToString(), ImportType = importType },
                true,
                null);


            _log.Debug($"[DEBUG] Removidos itens pendentes do vocabulario.");

            return operation;
        }

        /// <summary>
        /// Cria arquivo de log com inconsistencias
        /// Ex.: email faltando, unidadeid faltando, ...
        /// </summary>
        /// <param name="operation">Resultado da operação com os erros</param>
        /// <param name="id">Id da importação</param>
        OperationListResult<ExcelDataRow> CreateInconsistencyLog(OperationListResult<ExcelDataRow> operation, int id)
        {
            // The file name has the import's id and a timestamp to the second, so two imports
            // reported within the same second get different paths.
            _log.Debug($"[DEBUG] Executando 'CreateInconsistencyLog'.");

            // Exemplo: log_inconsistencias_de_dados_12_29032019_173439
            var timeStamp = System.DateTime.Now.ToString(format: "ddMMyyyy_HHmmss");
            // Exemplo: <LOG_DIRECTORY>\log_inconsistencias_de_dados_12_29032019_173439.xlsx
            var fileNameWithPath = $@"{LOG_DIRECTORY}\log_inconsistencias_de_dados_{id}_{timeStamp}.xlsx";

            var templatePath = $@"{TEMPLATE_INCONSISTENCY_LOG}";

            // Materialized once so the count, the check and the worksheet loop all use the same
            // set of faulty rows.
            List<ExcelDataRow> errors = operation.Items.Where(c => c.HasError).ToList();

            _log.Debug($"[DEBUG] Total de erros ({errors.Count}).");

            if (errors.Any())
            {
                _log.Debug($"[DEBUG] Caminho para gerar log de inconsistencias {fileNameWithPath}.");

                // Gerar arquivo de inconsistencias
                WorksheetHandler.Write(templatePath, fileNameWithPath, (worksheets) =>
                {
                    // Obter planilha a ser escrita os dados

                    // Solicitada para a implementação atual criar o arquivo de inconsistências apenas com 
                    // uma aba, que contém um cabeçalho.
                    var worksheet = worksheets[1];

                    // Writing starts at row 2 because row 1 holds the template header. Column 1
                    // gets the source row number and column 2 gets its message.
                    errors.EachWithIndex((kv, rowIndex) =>
                    {
                        // Linha do arquivo que possui erros
                        worksheet.Cells[rowIndex, 1].Value = kv.RowIndex;
                        // Mensagem de Erro
                        worksheet.Cells[rowIndex, 2].Value = kv.ErrorMessage;
                    }, 2);
                });

                _log.Debug($"[DEBUG] Log de inconsistencias gerado.");

                // With errors, the caller gets only the faulty rows, the false flag and the report
                // path, not the original operation.
                return OperationListResult<ExcelDataRow>.Create(errors, false, fileNameWithPath);
            }

            // Without errors, no report file is created and the operation passes through as is.
            return operation;
        }

        #endregion
    }
}
