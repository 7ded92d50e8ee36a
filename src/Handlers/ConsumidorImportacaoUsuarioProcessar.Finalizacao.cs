/*
 * Finishes a user import: it derives the encrypted initial password for a record, writes an Excel
 * log of records that failed integration, stores the import's final status and enrolls the
 * imported users in tracks through database procedures. GenerateErroLog builds a result carrying
 * Id, Log and Status, and Finish reads those same three fields from the result it receives to
 * update the ImportacaoUsuario row.
 */
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Models;
using System;
using System.Linq;
using System.Dynamic;
using br.ixvanor.produto.mensagens.consumidor.Common;
using OfficeOpenXml;
using br.ixvanor.produto.core.dominio.Core.Extensions;
using System.IO;
using log4net;
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario;
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao;
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioProcessar : HandleMessageBase<ImportacaoUsuarioProcessar>
    {
        private string GeneratePassword(dynamic import, string document)
        {
            // Enum.Parse matches RegraSenha against the enum names case-sensitively and throws if
            // the text is null or names no member.
            var enumValue = (ImportacaoUsuarioRegraSenha)Enum.Parse(typeof(ImportacaoUsuarioRegraSenha), (string)import.RegraSenha);

            if (enumValue == ImportacaoUsuarioRegraSenha.NumeroDocumento)
            {
                return _criptografia.Criptografar(document);
            }
            else if (enumValue == ImportacaoUsuarioRegraSenha.SenhaPadrao)
            {
                return _criptografia.Criptografar(import.SenhaTemporaria);
            }
            else
            {
                // Any rule other than the two above gets a random password: the GUID's 32 hex
                // digits without hyphens, cut to the first 8.
                var password = System.Guid.NewGuid().ToString("n").Substring(0, 8);
                return _criptografia.Criptografar(password);
            }
        }

        private OperationResult<object> GenerateErroLog(ResultadosDaIntegracao retorno, dynamic import)
        {
            _log.Debug($"[DEBUG] Executando 'GenerateErroLog'.");
            var now = DateTime.Now.ToString("ddMMyyyy_HHmmss");
            // The import's id keeps two imports logged within the same second apart.
            var path = $@"{LOG_DIRECTORY}\log_inconsistencias_de_dados_{import.Id}_{now}.xlsx";
            var template = $@"{TEMPLATE_INCONSISTENCY_ERROR_LOG}";
            // The projection is lazy, so Count, Any and the worksheet write each enumerate
            // RegistrosComErro again; each row holds the document number and all its messages
            // joined with "; ", with the common integration prefix removed.
            var errors = retorno.ResultadoIntegracaoUsuarios.RegistrosComErro.Select(x => new
            {
                Documento = x.Registro.Dados.Documento.Numero,
                Erros = string.Join("; ", x.Erros.Select(e => e.MensagemDeErro.Replace("Ocorreu um erro durante a integração do usuário: ", "")))
            });
            _log.Debug($"[DEBUG] Total de erros ({errors.Count()}).");

            if (errors.Any())
            {
                _log.Debug($"[DEBUG] Caminho do log de erros {path}.");
                // The workbook is built from the template file and saved at path; each error's
                // document goes in column 1 and its messages in column 2 of the row index
                // EachWithIndex supplies, seeded with 2.
                WorksheetHandler.Write(template, path, worksheets =>
                {
                    var worksheet = worksheets[1];
                    errors.EachWithIndex((kv, rowIndex) =>
                    {
                        worksheet.Cells[rowIndex, 1].Value = kv.Documento;
                        worksheet.Cells[rowIndex, 2].Value = kv.Erros;
                    }, 2);
                });
                _log.Debug($"[DEBUG] Log de error gerado");
                // Success is false when any record failed, so Finish keeps the log file name and
                // the ErroNaIntegracao status.
                return OperationResult<object>.Create(new { import.Id, Log = Path.GetFileName(path), Status = ImportacaoUsuarioSituacao.ErroNaIntegracao.ToString() }, false);
            }
            else
            {
                _log.Debug($"[DEBUG] Nenhum erro encontrado.");
                // With no failed records no file is written, Log is null and the status is
                // Finalizado.
                return OperationResult<object>.Create(new { import.Id, Log = (string)null, Status = ImportacaoUsuarioSituacao.Finalizado.ToString() }, true);
            }
        }

        private int Finish(OperationResult<dynamic> operation)
        {
            _log.Debug($"[DEBUG] Executano 'Finish'.");

            // Log goes through Convert.ToString because Data is dynamic, so the anonymous type
            // gets a string property.
            var logInfo = new { Id = operation.Data.Id, Situacao = operation.Data.Status, Log = Convert.ToString((object)operation.Data.Log), FinalizadaEm = DateTime.Now };

            if (operation.Success)
            {
                // The replacement has the same property names and types in the same order, which
                // is what lets it be assigned to logInfo; a successful operation always stores a
                // null log name.
                logInfo = new { Id = operation.Data.Id, Situacao = operation.Data.Status, Log = (string)null, FinalizadaEm = DateTime.Now };
            }

            return _dbContext.Execute(@"UPDATE ImportacaoUsuario 
                                           SET Situacao = @situacao
                                              ,NomeArquivoLog = @log
                                              ,FinalizadaEm = @finalizadaEm
                                         WHERE id = @id", logInfo);
        }

        private ResultadosDaIntegracao InscreverUsuariosTrilha(ResultadosDaIntegracao retorno, dynamic import)
        {
            _log.Debug($"[DEBUG] Executando 'InscreverUsuariosTrilhaCarreiraPublicoAlvo'.");
            // The two procedures run one after the other, before any per-user update.
            _dbContext.Execute(Queries.ExecutarProcedureInscreverUsuariosTrilhaCarreiraPublicoAlvo);
            _log.Debug($"[DEBUG] 'InscreverUsuariosTrilhaCarreiraPublicoAlvo' finalizado.");

            _log.Debug($"[DEBUG] Executando 'InscreverUsuariosInscreverTrilhaCarreira'.");
            _dbContext.Execute(Queries.ExecutarProcedureInscreverTrilhaCarreira);
            _log.Debug($"[DEBUG] 'InscreverUsuariosInscreverTrilhaCarreira' finalizado.");

            _log.Debug($"[DEBUG] Executando 'AtualizarUsuariosTrilha'.");

            _log.Debug("Inicio da consulta dos usuarios importacaoUsuariosDados");
            // Only users whose document type and number match a data row of this import are
            // selected.
            var usuarios = _dbContext.Query<dynamic>(@"SELECT IdPessoa FROM usuario usu
                                                        INNER JOIN ImportacaoUsuarioDados import on (DocumentoTipo = TipoDocumento AND usu.Documento = import.Documento)
                                                        WHERE import.IdImportacao =  @id", new { import.Id }).ToList();
            _log.Debug("Fim da consulta dos usuarios importacaoUsuariosDados");
            _log.Debug("Inicio do foreach da consulta dos usuarios importacaoUsuariosDados");
            foreach (var usuario in usuarios)
            {

                // The person id is put into the procedure text with string.Format, so each user
                // costs one Execute call.
                string query = string.Format(Queries.ExecutarProcedureAtualizarUsuariosTrilhaOriginalComId, usuario.IdPessoa);
                _dbContext.Execute(query);
            }
            _log.Debug("Fim do foreach da consulta dos usuarios importacaoUsuariosDados");

            _log.Debug($"[DEBUG] 'AtualizarUsuariosTrilha' finalizado.");

            // The integration results come back unchanged; this method only acts on the database.
            return retorno;
        }
    }
}
