/*
 * Copies the rows of a spreadsheet import into a temporary table for one import id, as part of the
 * handler for the ImportacaoUsuarioCriada message. LoadSpreadsheetData takes an earlier operation
 * result and hands back the same object. It skips all work when that operation has already failed.
 * Each row that is still valid becomes one insert inside a single shared transaction. A row that
 * fails to insert is marked with the error text instead of stopping the load.
 */
using System;
using System.Data;
using System.Linq;
using System.Diagnostics;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.dominio.Core.Extensions;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioCriada : HandleMessageBase<ImportacaoUsuarioCriada>
    {
        /// <summary>
        /// Returns the operation it was given, not a new result, so callers see the row errors set
        /// here on the same Items collection.
        /// </summary>
        private OperationListResult<ExcelDataRow> LoadSpreadsheetData(
            int idImportacao, 
            OperationListResult<ExcelDataRow> operation)
        {
            _log.Debug($"[DEBUG] Executando '{nameof(LoadSpreadsheetData)}'.");
            // A failed operation means there is nothing worth storing, so it is passed on
            // untouched and no transaction is opened.
            if (!operation.Success)
            {
                _log.Debug($"[DEBUG] Cancelada carga de dados.");
                return operation;
            }

            _log.Debug($"[DEBUG] Inserindo dados na tabela temporaria.");
            // All inserts share this ReadCommitted transaction, which is committed once at the end
            // rather than per row.
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted)) {
                // Items are cast to dynamic so that named cells such as row.Login resolve at run
                // time, and each cell's text is read from its Valor. Rows already flagged with
                // HasError by earlier steps are left out of the table.
                operation.Items.Cast<dynamic>().Where(c => !c.HasError).Each(row =>
                {
                    // The try wraps only the insert for this row. If a conversion or the insert
                    // throws, the row is marked and the loop goes on to the next row.
                    try {
                        // Text cells are trimmed with SafeTrim, and date cells are converted with
                        // the day/month/year pattern d/M/yyyy. Document fields go through
                        // ObterTipoDocumento and TrataCpf, and status goes through CorrigeStatus.
                        // The leader's document type is sent only when the leader document is
                        // non-empty and is otherwise null. The consultant access period dates
                        // become null when empty.
                        _dbContext.Execute(SqlInserirDadosImportacao, new {
                            IdImportacao = idImportacao,
                            NumeroLinha = ((ExcelDataRow)row).RowIndex,
                            NomeCompleto = Convert.ToString((object)row.NomeCompleto.Valor).SafeTrim(),
                            NomeCivilCompleto = Convert.ToString((object)row.NomeCivilCompleto.Valor).SafeTrim(),
                            Login = Convert.ToString((object)row.Login.Valor).SafeTrim(),
                            DataNascimento = Convert.ToString((object)row.DataNascimento.Valor).ToDateTime("d/M/yyyy"),
                            Sexo = Convert.ToString((object)row.Sexo.Valor).SafeTrim(),
                            TipoDocumento = ObterTipoDocumento(Convert.ToString((object)row.TipoDocumento.Valor).SafeTrim()),
                            Documento = TrataCpf(Convert.ToString((object)row.Documento.Valor).SafeTrim(), ObterTipoDocumento(Convert.ToString((object)row.TipoDocumento.Valor).SafeTrim())),
                            Email = Convert.ToString((object)row.Email.Valor).SafeTrim(),
                            Pais = Convert.ToString((object)row.Pais.Valor).SafeTrim(),
                            Idioma = Convert.ToString((object)row.Idioma.Valor).SafeTrim(),
                            Perfil = Convert.ToString((object)row.Perfil.Valor).SafeTrim(),
                            Status = CorrigeStatus(row.Status.Valor),
                            Matricula = Convert.ToString((object)row.Matricula.Valor).SafeTrim(),
                            Empresa = Convert.ToString((object)row.Empresa.Valor).SafeTrim(),
                            CodigoClienteEmpresa = Convert.ToString((object)row.CodigoClienteEmpresa.Valor).SafeTrim(),
                            Cargo = Convert.ToString((object)row.Cargo.Valor).SafeTrim(),
                            CodigoClienteCargo = Convert.ToString((object)row.CodigoClienteCargo.Valor).SafeTrim(),
                            CargoNivel = Convert.ToString((object)row.CargoNivel.Valor).SafeTrim(),
                            CodigoClienteCargoNivel = Convert.ToString((object)row.CodigoClienteCargoNivel.Valor).SafeTrim(),
                            Departamento = Convert.ToString((object)row.Departamento.Valor).SafeTrim(),
                            CodigoClienteDepartamento = Convert.ToString((object)row.CodigoClienteDepartamento.Valor).SafeTrim(),
                            Unidade = Convert.ToString((object)row.Unidade.Valor).SafeTrim(),
                            CodigoClienteUnidade = Convert.ToString((object)row.CodigoClienteUnidade.Valor).SafeTrim(),
                            TipoDocumentoLider = !string.IsNullOrEmpty(row.DocumentoLider.Valor) ? Convert.ToString((object)row.TipoDocumentoLider.Valor).SafeTrim() : null,
                            DocumentoLider = TrataCpf(Convert.ToString((object)row.DocumentoLider.Valor).SafeTrim(), ObterTipoDocumento(Convert.ToString((object)row.TipoDocumentoLider.Valor).SafeTrim())),
                            DataAdmissao = Convert.ToString((object)row.DataAdmissao.Valor).ToDateTime("d/M/yyyy"),
                            DataDemissao = Convert.ToString((object)row.DataDemissao.Valor).ToDateTime("d/M/yyyy"),
                            EhPeriodoDeExperiencia = Convert.ToString((object)row.EhPeriodoDeExperiencia.Valor).SafeTrim(),
                            DataVencimentoExperiencia = Convert.ToString((object)row.DataVencimentoExperiencia.Valor).ToDateTime("d/M/yyyy"),
                            PeriodoDeAcessoConsultorDataInicial = !string.IsNullOrEmpty(row.PeriodoDeAcessoConsultorDataInicial.Valor) ? Convert.ToString((object)row.PeriodoDeAcessoConsultorDataInicial.Valor).ToDateTime("d/M/yyyy") : (DateTime?)null,
                            PeriodoDeAcessoConsultorDataFinal = !string.IsNullOrEmpty(row.PeriodoDeAcessoConsultorDataFinal.Valor) ? Convert.ToString((object)row.PeriodoDeAcessoConsultorDataFinal.Valor).ToDateTime("d/M/yyyy") : (DateTime?)null,
                            CentroCusto = Convert.ToString((object)row.CentroCusto.Valor).SafeTrim(),
                            CodigoClienteCentroCusto = Convert.ToString((object)row.CodigoClienteCentroCusto.Valor).SafeTrim(),
                        }, transaction, true);
                    } catch (Exception ex) {
                        // The exception message is stored on the row with SetError, so that row
                        // carries its own failure back to the caller.
                        _log.Error("Erro na inserção de dados temporarios", ex);
                        ((ExcelDataRow)row).SetError(ex.Message);
                    }
                });

                // The commit runs even when some rows failed, so the rows that did insert are kept
                // and only the marked rows are missing from the table.
                transaction.Commit();
            }
            _log.Debug($"[DEBUG] Inseridos dados na tabela temporaria.");

            // The caller gets back the same operation it passed in, with per-row errors from this
            // step added to its items.
            return operation;
        }
    }
}
