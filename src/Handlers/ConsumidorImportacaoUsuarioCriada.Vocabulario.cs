/*
 * Part of a user-import message consumer, with two private helpers. LoadVocabulary is a step that
 * takes the running OperationListResult and passes it through. It skips its work when an earlier
 * step failed or the import is of the simple type. Otherwise it writes the import's vocabulary
 * rows to the database in one transaction. CorrigeStatus maps a raw status value to the matching
 * UsuarioStatus member name.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.core.dominio.Core.Extensions;

/// <summary>
/// Handler que realiza a importação de usuários
/// </summary>
namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioCriada :
                                    HandleMessageBase<ImportacaoUsuarioCriada>
    {
        #region Métodos privados

        /// <summary>
        /// Método responsável por carregar os dados de vocabulário da importação
        /// </summary>
        /// <param name="operation">Operação.</param>
        /// <param name="import">Objeto de importação.</param>
        /// <returns>OperationListResult.</returns>
        private OperationListResult<ExcelDataRow> LoadVocabulary(OperationListResult<ExcelDataRow> operation, dynamic import)
        {
            _log.Debug("[DEBUG] Executando 'LoadVocabulary'.");
            
            // A failed operation is returned as it is, so the failure reaches the later steps
            // without any database work.
            if (!operation.Success)
            {
                _log.Debug("[DEBUG] Cancelada carga vocabulario.");
                return operation;
            }

            // Tipo is dynamic, so it is cast to String and compared with the enum member's name.
            if ((String)import.Tipo == ImportacaoUsuarioTipo.Simples.ToString())
            {
                _log.Debug("[DEBUG] Importacao simples nao tem carga de vocabulario.");
                return operation;
            }
            
            _log.Debug("[DEBUG] Inserindo dados no vocabulario.");
            
            try
            {
                // The vocabulary rows are read before the transaction opens. Each row must expose
                // EhNovo, Nome, Tipo and Situacao for the loop below.
                var vocabulario = _dbContext.Query<dynamic>(SqlSelecionarVocabulario, new { Id = import.Id });
                
                // All inserts and updates share this transaction. An exception in any row skips
                // the Commit.
                using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
                {
                    vocabulario
                        .Each(c =>
                        {
                            // EhNovo chooses between the insert and the update statement, and the
                            // same row fields are passed to both.
                            if((bool)c.EhNovo)
                            {
                                _dbContext.Execute(SqlInserirVocabulario, new { de = c.Nome, Tipo = c.Tipo, Situacao = c.Situacao }, transaction);
                                return;
                            }

                            _dbContext.Execute(SqlAlterarVocabulario, new { situacao = c.Situacao, Tipo = c.Tipo, nome = c.Nome }, transaction);
                        });

                    transaction.Commit();
                }
            }
            catch (Exception e)
            {
                // The error is logged and the operation is returned as failed, so the import is
                // marked as an error instead of going on without its vocabulary.
                _log.Error("Erro na carga do vocabulario", e);
                return OperationListResult<ExcelDataRow>.Create(operation.Items, false, "");
            }

            _log.Debug("[DEBUG] Inseridos dados no vocabulario.");
            // On success the same operation object is returned, with no change to its items.
            return operation;
        }

        /// <summary>
        /// Corrige o status.
        /// </summary>
        /// <returns>O status.</returns>
        /// <param name="status">Status.</param>
        private object CorrigeStatus(object status)
        {
            // Convert.ToString turns a null status into an empty string.
            var statusUsuario = Convert.ToString(status);

            var valores = Enum.GetValues(typeof(UsuarioStatus));

            var valorProcurar = statusUsuario.SafeTrim().ToUpper();

            // The match ignores case, and the enum's own spelling is returned. A value differing
            // from a member name only in case returns that member name.
            foreach (var definido in valores)
            {
                if (definido.ToString().ToUpper() == valorProcurar)
                {
                    return definido.ToString();
                }
            }

            // An unmatched value throws a plain Exception.
            throw new Exception("Status do usuário inválido");
        }
        #endregion
    }
}
