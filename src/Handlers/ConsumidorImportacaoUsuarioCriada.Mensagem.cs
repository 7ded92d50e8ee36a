/*
 * Handles an ImportacaoUsuarioCriada message by reading the import record that matches its Id and
 * running a staged pipeline over the data file named in the message. The pipeline turns the file
 * into rows, clears the temporary table, loads spreadsheet data and vocabulary, writes an
 * inconsistency log, updates the import and ends in error handling. The import record supplies the
 * type, the null-field flag and the id that every stage and the failure path use.
 */
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.core.infra.Extensions;
using br.ixvanor.produto.mensagens.consumidor.Common;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioCriada : HandleMessageBase<ImportacaoUsuarioCriada>
    {
        protected override void Process(ImportacaoUsuarioCriada message)
        {
            _log.Debug($"[DEBUG] Mensagem ({message.Id}) para importar usuários foi recebida.");

            var path = $"{DIRECTORY}\\{message.NomeArquivoDados}";

            _log.Debug($"[DEBUG] Caminho do arquivo que sera processado {path}");

            // First throws when no import matches message.Id, and because this runs before
            // Watcher.Run, the error callback below does not handle it.
            dynamic import = _dbContext.Query(SqlProcurarImportacao, new { message.Id }).First();

            Watcher.Run(() =>
            {
                // The stored type text is compared with the enum member name, so a Tipo of
                // "Completa" gives true.
                bool isComplete = (string)import.Tipo == ImportacaoUsuarioTipo.Completa.ToString();
                bool allowNulls = (bool)import.PermiteCamposNulos;

                // Each step receives the previous step's result, so order matters: the unconfirmed
                // vocabulary is cleared before rows are loaded, and vocabulary and the
                // inconsistency log run on the loaded rows.
                Combinators.Compose<string, OperationListResult<ExcelDataRow>>((c) => Process(c, allowNulls, isComplete))
                    .Compose((result) => CleanTemporaryTable(result, ImportacaoUsuarioTipo.ImportacaoUsuario.ToString()))
                    .Compose((result) => LoadSpreadsheetData(import.Id, result))
                    .Compose((result) => LoadVocabulary(result, import))
                    .Compose((result) => CreateInconsistencyLog(result, import.Id))
                    .Compose((result) => UpdateImportData(result, import))
                    .Compose((result) => ImportErrorHandle(result, import))
                    (path);
                _log.Debug($"[DEBUG] Importacao validada e dados carregados com sucesso.");
            },

            (ex) =>
            {
                // A failure ends in the same ImportErrorHandle stage as the pipeline, but it
                // receives a generated unexpected-error log instead of a pipeline result.
                ImportErrorHandle(GenerateUnexpectedErrorLog(import.Id, ex), import);
                _log.Error($"Ops! Alguma coisa deu errado no processamento da importacao: {import.Id}.", ex);
            },

            rethrow: false);
        }
    }
}
